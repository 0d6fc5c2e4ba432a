/*
 * Contract through which a named event and its argument values reach a callback.
 */
namespace SpySharpLibrary
{
	public interface ISpySharpCallback
	{
		void EventCallback(string name, object[] parameters);
	}
}
