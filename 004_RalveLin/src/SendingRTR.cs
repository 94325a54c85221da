using System.Linq;

namespace RalveLin
{
    /// <summary>
    /// Statemachine to send a CANopen RTR
    /// </summary>
    class SendingRTR
    {
        /// <summary>
        /// Parameters and RTR to send
        /// </summary>
        private DCommPar dCommPar;
        /// <summary>
        /// Message from the statemachine
        /// </summary>
        public string Message;
        /// <summary>
        /// State of this statemachine
        /// </summary>
        public SendingRTRState State;

        /// <summary>
        /// Constructor of the SendingRTR class
        /// </summary>
        /// <param name="d">Parameters and RTRs to send</param>
        public SendingRTR(DCommPar d)
        {
            this.State = SendingRTRState.OK;
            this.Message = "";
            this.dCommPar = d;

        }


        #region 'Internal Event'

        /// <summary>
        /// Will be called when a new CANMsg must be send to the "real" statemachine of the CANOpenDriver
        /// </summary>
        public event SendingRTRSend OnSend;
        #endregion


        /// <summary>
        /// Call this to go sending the RTR
        /// </summary>
        public void Go()
        {
            // A remote request carries no data. Length is the DLC that is requested.
            CANMsg canMsg = new CANMsg();
            canMsg.CANMsgType = CANMsg.CANMessageType.RTR;
            canMsg.Ident = dCommPar.RTR.CobID;
            canMsg.IsTypeExtended = this.dCommPar.IsTypeExtended;

            canMsg.Length = dCommPar.RTR.Length;

            this.OnSend(this, canMsg);

        }



    }

}
