/*
 * Two enums name the phases of receiving and of sending a transfer.
 */
namespace ShareKIT
{
	internal enum RecvState { Idle, Headers, Offered, Data, Serving }
	internal enum SendState { Idle, Offered, Data, Finishing, Connecting }
}
