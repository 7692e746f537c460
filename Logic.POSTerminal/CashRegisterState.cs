/*
 * The two states of a cash register: closed or opened.
 */
namespace Logic.POSTerminal
{
	public enum CashRegisterState
	{
		Closed,
		Opened
	}
}
