/*
 * Drives an offline trace through one command object: a start write, then repeated reads of that
 * object as the trace state until the recording has stopped. Process is called repeatedly and does
 * one step per call; the waiting states return unchanged until the device answers the last
 * request. A normal end passes BeforeStop, which hands the trace over for upload and raises
 * OnStop, while any exception leads to Error, which shuts the trace down and raises OnError.
 * ReadTraceConfigObjects must run before the first Process call.
 */
using System;

namespace RalveLin.D
{
    /// <summary>
    /// Runs an offline trace the download has configured: writes the start command, then polls the
    /// command object, which the device reads back as its trace state (TraceStateStopped,
    /// TraceStateWaitingForTrigger, else triggered), until the trigger has fired and the
    /// recording has ended, and hands over to the data upload. ForceStop, set from outside, writes
    /// the stop command and ends in Stop without the upload.
    /// </summary>
    public class TraceOfflineStM : TraceStM
    {
        public const long TraceStateStopped = 0;
        public const long TraceStateWaitingForTrigger = 1;

        public event TraceStMHandler OnWaitingForTrigger;
        public event TraceStMHandler OnTrigger;
        public event TraceStMError OnError;
        public event TraceStMHandler OnStop;

        /// <summary>
        /// Public so a caller can switch to ForceStop between Process calls; the next step acts on
        /// the new state.
        /// </summary>
        public TraceOfflineStMState TraceOfflineStMState { get; set; }

        private TraceObject _command;
        private string _errorMessage;

        public TraceOfflineStM(DTrace aDTrace)
            : base(aDTrace)
        {
            TraceOfflineStMState = TraceOfflineStMState.Start;
        }

        /// <summary>
        /// Looks up the command object. A device without it lets the machine end in Error at its
        /// first step.
        /// </summary>
        public void ReadTraceConfigObjects()
        {
            try
            {
                _command = GetTraceObject(GetTraceObjectName(DTrace.Trace3Command, DTrace.Trace4Command));
            }
            catch (Exception ex)
            {
                _errorMessage = ex.Message;
            }
        }

        public void Process()
        {
            try
            {
                switch (TraceOfflineStMState)
                {
                    case TraceOfflineStMState.Start:
                        if (_command == null)
                            throw new Exception(_errorMessage);
                        // The answer to the start write is taken on the next call; a failed answer
                        // throws in ReceiveAnswer and leads to Error.
                        WriteCommand(TraceCommandStart, TraceOfflineStMState.WaitForStarted);
                        break;
                    case TraceOfflineStMState.WaitForStarted:
                        if (ReceiveAnswer() == null)
                            break;
                        // OnWaitingForTrigger is raised once, after the device has accepted the
                        // start.
                        TraceOfflineStMState = TraceOfflineStMState.RequestForTrigger;
                        OnWaitingForTrigger?.Invoke(this);
                        break;
                    case TraceOfflineStMState.RequestForTrigger:
                        ReadCommand(TraceOfflineStMState.WaitForTrigger);
                        break;
                    case TraceOfflineStMState.WaitForTrigger:
                        WaitForTrigger();
                        break;
                    case TraceOfflineStMState.RequestStop:
                        ReadCommand(TraceOfflineStMState.WaitForStop);
                        break;
                    case TraceOfflineStMState.WaitForStop:
                        WaitForStop();
                        break;
                    case TraceOfflineStMState.Error:
                        TraceOfflineStMState = TraceOfflineStMState.Stop;
                        DTrace.ShutDownOfflineTraceAndOfflineData();
                        OnError?.Invoke(this, _errorMessage);
                        break;
                    case TraceOfflineStMState.BeforeStop:
                        TraceOfflineStMState = TraceOfflineStMState.Stop;
                        // Only this path hands the trace over to the upload; Error and a forced
                        // stop end without it.
                        DTrace.FromOfflineToOfflineData();
                        OnStop?.Invoke(this);
                        break;
                    case TraceOfflineStMState.Stop:
                        break;
                    case TraceOfflineStMState.ForceStop:
                        // Without a command object there is nothing to write, so a forced stop
                        // ends at once.
                        if (_command == null)
                            TraceOfflineStMState = TraceOfflineStMState.Stop;
                        else
                            WriteCommand(TraceCommandStop, TraceOfflineStMState.ForceStopWaitingForAnswer);
                        break;
                    case TraceOfflineStMState.ForceStopWaitingForAnswer:
                        if (ReceiveAnswer() != null)
                            TraceOfflineStMState = TraceOfflineStMState.Stop;
                        break;
                }
            }
            catch (Exception ex)
            {
                // The message is reported through OnError only when the machine goes to Error; a
                // forced stop keeps it without reporting it.
                _errorMessage = ex.Message;
                // A forced stop ends in Stop whatever the device answers; DTrace waits for Stop.
                bool isForceStop = TraceOfflineStMState == TraceOfflineStMState.ForceStop ||
                                   TraceOfflineStMState == TraceOfflineStMState.ForceStopWaitingForAnswer;
                TraceOfflineStMState = isForceStop ? TraceOfflineStMState.Stop : TraceOfflineStMState.Error;
            }
        }

        private void WriteCommand(long aCommand, TraceOfflineStMState aWaitState)
        {
            ODNew();
            ODAddWrite(_command, aCommand);
            Send();
            TraceOfflineStMState = aWaitState;
        }

        private void ReadCommand(TraceOfflineStMState aWaitState)
        {
            SendReads(_command);
            TraceOfflineStMState = aWaitState;
        }

        private void WaitForTrigger()
        {
            long? state = ReceiveValues()?[0];
            if (state == null)
                return;
            // While the device still waits, the next call reads the state again, so polling
            // alternates between RequestForTrigger and WaitForTrigger.
            if (state == TraceStateWaitingForTrigger)
            {
                TraceOfflineStMState = TraceOfflineStMState.RequestForTrigger;
                return;
            }
            // Any other state means the trigger fired, and OnTrigger is raised once: 0 means the
            // recording has already ended, anything else keeps polling through RequestStop. Reads
            // of 1, 1, 2, 0 give waiting, waiting, triggered, then BeforeStop.
            TraceOfflineStMState = state == TraceStateStopped ? TraceOfflineStMState.BeforeStop : TraceOfflineStMState.RequestStop;
            OnTrigger?.Invoke(this);
        }

        private void WaitForStop()
        {
            long? state = ReceiveValues()?[0];
            if (state == null)
                return;
            // Polling continues until the device reports TraceStateStopped.
            TraceOfflineStMState = state == TraceStateStopped ? TraceOfflineStMState.BeforeStop : TraceOfflineStMState.RequestStop;
        }
    }
}
