/*
 * Callback types for loaded responses and for offline requests, which carry an answer callback.
 */
namespace Logic.POSTerminal
{
	public delegate void LoadDataDelegate(POSTerminalResponseObjects result);
	public delegate void OfflineAnswerDelegate();
	public delegate void OfflineRequestDelegate(POSTerminalResponseObjects result, OfflineAnswerDelegate answerDelegate);
}
