// Stand-in for the interop of Internet Explorer's WebBrowser ActiveX control, which can't be had here.
// It renders nothing: Navigate shows the address it was given and reports the navigation complete.
using System.ComponentModel;
using System.Windows.Forms;

namespace SHDocVw {
}

namespace AxSHDocVw {
    public delegate void DWebBrowserEvents2_NavigateComplete2EventHandler(object sender, DWebBrowserEvents2_NavigateComplete2Event e);

    public class DWebBrowserEvents2_NavigateComplete2Event {
    }

    public class AxWebBrowser : Label, ISupportInitialize {
        public event DWebBrowserEvents2_NavigateComplete2EventHandler NavigateComplete2;

        public ContainerControl ContainingControl { get; set; }

        public AxHost.State OcxState { get; set; }

        public void BeginInit() {
        }

        public void EndInit() {
        }

        public void Navigate(string URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers) {
            Text = URL;
            if (NavigateComplete2 != null) {
                NavigateComplete2(this, new DWebBrowserEvents2_NavigateComplete2Event());
            }
        }
    }
}
