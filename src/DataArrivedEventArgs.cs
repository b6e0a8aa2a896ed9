using System;

namespace SyvoVik
{
	public class DataArrivedEventArgs : EventArgs
	{
		private string mstrData = "";

		/// <summary>
		/// Stores the given text unchanged, so a null argument leaves Data null rather than empty.
		/// </summary>
		public DataArrivedEventArgs(string strData)
		{
			mstrData = strData;
		}

		public string Data
		{
			get { return mstrData; }
			set { mstrData = value; }
		}
	}
}
