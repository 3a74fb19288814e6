namespace Brarora
{
	/// <summary>
	/// Handler of one UDP status message "&lt;state&gt;\t&lt;instance&gt;" sent by GTServer
	/// ("Starting 3", "Stopping 2"...). frmMain.m_delegatesetInstState holds frmMain.setInstState,
	/// and UDPListener calls it through frmMain.Invoke so the list is updated on the UI thread.
	/// </summary>
	public delegate void delegatesetInstState(string aString);
}
