// The host's part for the ribbon: a window of its own that hands its messages to the ribbon host.
// Needs Windows, where WPF runs.
namespace DesignReview.Example
{
    using System;
    using System.Windows.Forms;

    internal class RibbonWindow : Form
    {
        private const int WM_CREATE = 0x0001;
        private const int WM_DESTROY = 0x0002;

        private readonly CDesignReviewRibbonHost host;

        private RibbonWindow(CDesignReviewRibbonHost host)
        {
            this.host = host;
            Text = "DesignReview ribbon";
            // Creating the handle here makes Windows Forms deliver WM_CREATE to WndProc while the
            // constructor runs, so the host sees its window before Run goes on to host.Load.
            CreateHandle();
        }

        public static int Run(string recentDocument)
        {
            PrintingViewer viewer = new PrintingViewer();
            CDesignReviewRibbonHost host = new CDesignReviewRibbonHost();
            // The viewer has to be set before the window is constructed, because the host already
            // handles the window's WM_CREATE inside the constructor.
            host.SetCompositeViewer(viewer);
            RibbonWindow window = new RibbonWindow(host);
            host.Load(null);
            // DesignReviewQATBarBridge and DesignReviewMenuBrowserBridge act on
            // DesignReviewRibbon.Current and do nothing while it is null, so these calls come
            // after the window exists.
            DesignReviewQATBarImpl quickAccessToolBar = new DesignReviewQATBarImpl();
            quickAccessToolBar.LoadDefaultContent();
            Console.WriteLine("QAT SetViewer: {0}", quickAccessToolBar.SetViewer(viewer));
            DesignReviewMenuBrowserImpl menu = new DesignReviewMenuBrowserImpl();
            menu.SetViewer(viewer);
            // Begin clears the pending list, Add queues one path, and End rebuilds the panel; true
            // shows this document in bold.
            menu.BeginUpdateRecentDocument();
            menu.AddRecentDocument(recentDocument, true);
            menu.EndUpdateRecentDocument();
            Application.Run(window);
            return 0;
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_CREATE)
            {
                // HostWindow is set before the host sees WM_CREATE, so it can parent its ribbon
                // window to this form.
                host.HostWindow = m.HWnd;
            }
            if (m.Msg == WM_CREATE || m.Msg == WM_DESTROY)
            {
                int handled = 0;
                // Both parameters are cut to 32 bits for the host's signature. The handled flag is
                // ignored, and base.WndProc runs for every message.
                host.ProcessWindowMessage((uint)m.Msg, (uint)m.WParam.ToInt64(), (int)m.LParam.ToInt64(), ref handled);
            }
            base.WndProc(ref m);
        }
    }

    // The example's viewer for the stand-in interfaces: prints each command it is asked to run.
    internal class PrintingViewer : IAdDwfViewer, IECompositeViewer
    {
        public void ExecuteCommand(string commandId)
        {
            Console.WriteLine("command: " + commandId);
        }

        public void OpenDocument(string path)
        {
            Console.WriteLine("open: " + path);
        }
    }
}
