/*
 * An exception that carries a message and a kind telling whether a bus, variable, device or drive
 * unit is concerned. The parameterless constructor leaves the kind at Undefined, its zero value.
 */
using System;


namespace CSharpForIP
{
    public class PanelItemConfigurationException : Exception
    {
        public PanelItemConfigurationException()
        {

        }
        public PanelItemConfigurationException(PanItConfExType exceptionType, string message): base(message)
        {
            ExceptionType = exceptionType;
        }
        public PanItConfExType ExceptionType { get; }
        public enum PanItConfExType
        {
            Undefined = 0,
            Bus = 1,
            Variable = 2,
            Device = 3,
            DriveUnit = 4
       }
    }
}
