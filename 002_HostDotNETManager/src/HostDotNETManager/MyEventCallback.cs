using System.Windows.Forms;
using System.Security.Policy;
using System.Security;
using SpySharpLibrary;

namespace HostDotNETManager
{
	public partial class MyEventCallback: ISpySharpCallback
	{
		unsafe private CPtrList* listControls;

		unsafe public MyEventCallback(CPtrList* listControls_)
		{
		    listControls = listControls_;
		}
	}
}
