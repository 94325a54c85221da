using System;
using System.Collections.Generic;
using System.Linq;

namespace RalveLin
{
    /// <summary>
    /// Sends a single PDO when PDO.Data is set. Otherwise it starts a background thread that sends
    /// ListOfPDOData in turn.
    /// </summary>
    class SendingPDO
    {
        /// <summary>
        /// Parameters and PDOs to send
        /// </summary>
        private DCommPar dCommPar;
        /// <summary>
        /// Message from the statemachine
        /// </summary>
        public string Message;
        /// <summary>
        /// State of this statemachine
        /// </summary>
        public SendingPDOState State;

        private System.Collections.Generic.List<System.Threading.Thread> _listThreadContainer;
        /// <summary>
        /// Constructor of the SendingPDO class
        /// </summary>
        /// <param name="d">Parameters and PDOs to send</param>
        /// <param name="listThreadContainer">List where all thread will be listed</param>
        public SendingPDO(DCommPar d, System.Collections.Generic.List<System.Threading.Thread> listThreadContainer)
        {
            this.State = SendingPDOState.OK;
            this.Message = "";
            this.dCommPar = d;
            this._listThreadContainer = listThreadContainer;
            
        }


        #region 'Internal Event'

        /// <summary>
        /// Will be called when a new CANMsg must be send to the "real" statemachine of the CANOpenDriver
        /// </summary>
        public event SendingPDOSend OnSend;
        #endregion


        /// <summary>
        /// Call this to go sending the PDO
        /// </summary>
        public void Go()
        {

            if (dCommPar.PDO.Data != null)
            {


                CANMsg canMsg = new CANMsg();
                canMsg.Ident = dCommPar.PDO.CobID;
                canMsg.IsTypeExtended = this.dCommPar.IsTypeExtended;

                // The frame buffer is always 8 bytes, so Data longer than 8 would overflow it.
                byte[] data = new byte[8];
                for (int j = 0; j < dCommPar.PDO.Data.Length; j++)
                {
                    data[j] = dCommPar.PDO.Data[j];
                }

                canMsg.Length = (byte)dCommPar.PDO.Data.Length;
                canMsg.Data = data;


                this.OnSend(this, canMsg);
            }
            else
            {
                System.Threading.Thread sendingCyclicPDOs = new System.Threading.Thread(new System.Threading.ParameterizedThreadStart(this.SendingCyclicPDOs));
                // The shared thread list is locked because other threads may enumerate or change
                // it.
                lock (this._listThreadContainer)
                {
                    this._listThreadContainer.Add(sendingCyclicPDOs);
                }
                sendingCyclicPDOs.Start(dCommPar);
            }



        }


        /// <summary>
        /// It is possible to send some PDOs in a cycle. They PDOs
        /// will be send until this "job" will be aborted or send how
        /// often stated.
        /// </summary>
        /// <param name="dcom"></param>
        private void SendingCyclicPDOs(object dcom)
        {

            DCommPar cdCommPar = (DCommPar)dcom;

            try
            {


                int dataIndex = 0;
                // A Count of -1 means repeat until aborted.
                for (int i = 0; (cdCommPar.PDO.Count == -1 || i < cdCommPar.PDO.Count); i++)
                {
                    if (cdCommPar.PDO.SentPDOsListOfThis != null)
                    {
                        lock (cdCommPar.PDO.SentPDOsListOfThis)
                        {
                            // The abort check is made under the same lock that guards the list, so
                            // the removal and the check happen together.
                            if ((cdCommPar.IsAborted & DCommParAbort.Yes) == DCommParAbort.Yes)
                            {
                                cdCommPar.PDO.SentPDOsListOfThis.Remove(cdCommPar);
                                return;
                            }
                        }
                    }

                    CANMsg canMsg = new CANMsg();
                    canMsg.Ident = cdCommPar.PDO.CobID;
                    canMsg.IsTypeExtended = cdCommPar.IsTypeExtended;

                    byte[] data = new byte[8];
                    for (int j = 0; j < cdCommPar.PDO.ListOfPDOData[dataIndex].Length; j++)
                    {
                        data[j] = cdCommPar.PDO.ListOfPDOData[dataIndex][j];
                    }

                    canMsg.Length = (byte)cdCommPar.PDO.ListOfPDOData[dataIndex].Length;
                    canMsg.Data = data;


                    this.OnSend(this, canMsg);


                    System.Threading.Thread.Sleep(cdCommPar.PDO.CycleTime);

                    dataIndex++;
                    // Wraps around, so a Count above the list length repeats the data list from
                    // the start.
                    dataIndex %= cdCommPar.PDO.ListOfPDOData.Count;


                }
            }
            finally
            {
                // The sent list may not be assigned yet. The loop waits up to 100 x 100 ms, about
                // 10 s, before it gives up on removing this entry.
                for (int ctTimeSleep = 0; cdCommPar.PDO.SentPDOsListOfThis == null && ctTimeSleep < 100; ctTimeSleep++)
                {
                    System.Threading.Thread.Sleep(100);
                }

                if (cdCommPar.PDO.SentPDOsListOfThis != null)
                {
                    lock (cdCommPar.PDO.SentPDOsListOfThis)
                    {

                        cdCommPar.PDO.SentPDOsListOfThis.Remove(cdCommPar);

                    }
                }
            }




        }



    }
}
