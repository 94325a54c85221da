/*
 * States of a read exchange, plus a handler that passes one CANOEMsg.
 */
namespace RalveLin
{
    public enum CoEReadState { Begin, End, Error, Abort }
    public delegate void CoEReadSend(object sender, CANOEMsg CANOEMsg);
}
