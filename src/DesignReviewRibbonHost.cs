/*
 * Connects a native host window to the WPF ribbon and gives the host's toolbar and menu wrappers
 * bridges that act on that ribbon. The host passes WM_CREATE and WM_DESTROY through
 * ProcessWindowMessage. CreateRibbon builds a DesignReviewRibbon for the composite viewer,
 * publishes it as DesignReviewRibbon.Current, places it in a RibbonHwndSource child window of
 * HostWindow, and subclasses that window's procedure. The bridges keep no ribbon of their own:
 * each call reads DesignReviewRibbon.Current and does nothing while it is null.
 * DigitalSignaturesInterop hands out one ManagedDigitalSignature until Destroy drops it.
 */
#pragma warning disable 1591

namespace DesignReview
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Ribbon;
    using System.Windows.Interop;

    public partial class DigitalSignaturesInterop
    {
        private ManagedDigitalSignature digitalSignature = new ManagedDigitalSignature();

        public ManagedDigitalSignature DigitalSignature
        {
            get { return digitalSignature; }
        }

        internal void Destroy()
        {
            // After this, DigitalSignature returns null.
            digitalSignature = null;
        }
    }

    public partial class CDesignReviewRibbonHost
    {
        private const uint WM_CREATE = 0x0001;
        private const uint WM_DESTROY = 0x0002;
        private const uint WM_GETDLGCODE = 0x0087;
        private const int DLGC_WANTALLKEYS = 0x0004;

        /// <summary>
        /// The delegate is kept in a field so the garbage collector cannot reclaim it while the
        /// window still calls its function pointer.
        /// </summary>
        private WindowProc ribbonWindowProc;

        private delegate IntPtr WindowProc(IntPtr hWnd, uint message, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern IntPtr CallWindowProcW(IntPtr previousWindowProc, IntPtr hWnd, uint message, IntPtr wParam, IntPtr lParam);

        // The host's message map hands its window messages over here.
        public int ProcessWindowMessage(uint message, uint wParam, int lParam, ref int handled)
        {
            // The two handled messages return with handled still set; every other message resets
            // it and returns 0.
            handled = 1;
            switch (message)
            {
                case WM_CREATE:
                    return OnCreate(message, wParam, lParam, ref handled);
                case WM_DESTROY:
                    return OnDestroy(message, wParam, lParam, ref handled);
            }
            handled = 0;
            return 0;
        }

        private void CreateRibbon()
        {
            // The ribbon takes compositeViewer at construction, so the viewer must be set before
            // the window is created.
            ribbon = new DesignReviewRibbon(compositeViewer);
            DesignReviewRibbon.Current = ribbon;
            // HostWindow must already hold the parent handle here.
            hwndSource = new RibbonHwndSource(HostWindow, ribbon);
            ribbonWindowProc = RibbonWindowProc;
            // The previous procedure is saved so RibbonWindowProc can pass every message on to it.
            originalWindowProc = SetWindowLongW(hwndSource.Handle, GWLP_WNDPROC, Marshal.GetFunctionPointerForDelegate(ribbonWindowProc).ToInt32());
        }

        private IntPtr RibbonWindowProc(IntPtr hWnd, uint message, IntPtr wParam, IntPtr lParam)
        {
            IntPtr result = CallWindowProcW(new IntPtr(OriginalWindowProc), hWnd, message, wParam, lParam);
            // Adding DLGC_WANTALLKEYS makes dialog-style key handling give Tab, Enter and arrow
            // keys to the ribbon window. For example, a previous result of 0x0001 becomes 0x0005.
            return message == WM_GETDLGCODE ? new IntPtr(result.ToInt32() | DLGC_WANTALLKEYS) : result;
        }
    }

    // The ribbon's WPF window, a child window of the host window.
    public class RibbonHwndSource : HwndSource
    {
        private const int WS_CHILD = 0x40000000;
        private const int WS_VISIBLE = 0x10000000;
        private const int WS_CLIPCHILDREN = 0x02000000;

        public RibbonHwndSource(IntPtr parentWindow, DesignReviewRibbon ribbon)
            : base(new HwndSourceParameters("DesignReviewRibbon") { ParentWindow = parentWindow, WindowStyle = WS_CHILD | WS_VISIBLE | WS_CLIPCHILDREN })
        {
            // The child window takes its size from the ribbon.
            SizeToContent = SizeToContent.WidthAndHeight;
            RootVisual = ribbon;
        }
    }

    public partial class DesignReviewQATBarImpl
    {
        public DesignReviewQATBarImpl()
        {
            bridge = new DesignReviewQATBarBridge();
        }
    }

    public partial class DesignReviewMenuBrowserImpl
    {
        public DesignReviewMenuBrowserImpl()
        {
            bridge = new DesignReviewMenuBrowserBridge();
        }
    }

    // Acts on the quick access toolbar of the current ribbon.
    public class DesignReviewQATBarBridge
    {
        private static RibbonQuickAccessToolBar QuickAccessToolBar
        {
            // This is null when there is no ribbon yet or the ribbon has no QAT.
            get { return DesignReviewRibbon.Current == null ? null : DesignReviewRibbon.Current.Ribbon.QuickAccessToolBar; }
        }

        public void LoadDefaultContent()
        {
            if (DesignReviewRibbon.Current != null)
            {
                // A fresh copy of the default XAML is parsed and its QAT taken. The QAT is
                // detached from that copy first because an element can have only one logical
                // parent.
                Ribbon defaults = DesignReviewRibbon.ParseDefaultContent();
                RibbonQuickAccessToolBar toolBar = defaults.QuickAccessToolBar;
                defaults.QuickAccessToolBar = null;
                DesignReviewRibbon.Current.Ribbon.QuickAccessToolBar = toolBar;
            }
        }

        public void EnableCommand(string id, bool enabled)
        {
            // An unknown id or a missing toolbar gives null from FindItem, and SetState ignores
            // it. Only the toolbar's direct items are searched.
            DesignReviewRibbon.SetState(DesignReviewRibbon.FindItem(QuickAccessToolBar, id), DesignReviewRibbon.CommandEnabled, enabled);
        }

        public void ToggleCommand(string id, bool toggled)
        {
            DesignReviewRibbon.SetState(DesignReviewRibbon.FindItem(QuickAccessToolBar, id), DesignReviewRibbon.CommandChecked, toggled);
        }

        public void ShowCommand(string id, bool visible)
        {
            DesignReviewRibbon.SetState(DesignReviewRibbon.FindItem(QuickAccessToolBar, id), DesignReviewRibbon.CommandVisible, visible);
        }

        public bool SetViewer(IAdDwfViewer viewer)
        {
            DesignReviewRibbon.QuickAccessToolBarViewer = viewer;
            // The viewer is stored even when this returns false.
            return QuickAccessToolBar != null;
        }
    }

    // Acts on the application menu of the current ribbon.
    public class DesignReviewMenuBrowserBridge
    {
        /// <summary>
        /// This holds the paths queued between BeginUpdateRecentDocument and
        /// EndUpdateRecentDocument; the panel changes only at End.
        /// </summary>
        private readonly List<Tuple<string, bool>> recentDocuments = new List<Tuple<string, bool>>();
        private ToolTip appButtonToolTip;

        private static RibbonApplicationMenu ApplicationMenu
        {
            get { return DesignReviewRibbon.Current == null ? null : DesignReviewRibbon.Current.Ribbon.ApplicationMenu; }
        }

        public void SetViewer(IAdDwfViewer viewer)
        {
            DesignReviewRibbon.ApplicationMenuViewer = viewer;
        }

        public void EnableMenuItem(string id, bool enabled)
        {
            DesignReviewRibbon.SetState(DesignReviewRibbon.FindItem(ApplicationMenu, id), DesignReviewRibbon.CommandEnabled, enabled);
        }

        public void ShowMenuItem(string id, bool visible)
        {
            DesignReviewRibbon.SetState(DesignReviewRibbon.FindItem(ApplicationMenu, id), DesignReviewRibbon.CommandVisible, visible);
        }

        public void BeginUpdateRecentDocument()
        {
            recentDocuments.Clear();
        }

        public void AddRecentDocument(string path, bool isOpening)
        {
            recentDocuments.Add(Tuple.Create(path, isOpening));
        }

        public void EndUpdateRecentDocument()
        {
            // If the ribbon has no Panel named RecentDocuments, nothing is shown and the queued
            // list is kept.
            Panel list = DesignReviewRibbon.Current == null ? null : DesignReviewRibbon.Current.Find("RecentDocuments") as Panel;
            if (list != null)
            {
                list.Children.Clear();
                foreach (Tuple<string, bool> document in recentDocuments)
                {
                    FontWeight weight = document.Item2 ? FontWeights.Bold : FontWeights.Normal;
                    // The button shows the file name but carries the full path in Tag, which
                    // OnCommand passes to OpenDocument. Documents flagged as opening are shown in
                    // bold.
                    list.Children.Add(new RibbonButton { Label = Path.GetFileName(document.Item1), ToolTipTitle = document.Item1, Tag = document.Item1, FontWeight = weight });
                }
            }
        }

        public void ShowAppButtonTooltip()
        {
            RibbonApplicationMenu menu = ApplicationMenu;
            // While one tooltip is open, further calls do nothing until CloseAppButtonTooltip.
            if (menu != null && appButtonToolTip == null)
            {
                appButtonToolTip = new ToolTip { Content = menu.ToolTipTitle, PlacementTarget = menu, IsOpen = true };
            }
        }

        public void CloseAppButtonTooltip()
        {
            if (appButtonToolTip != null)
            {
                appButtonToolTip.IsOpen = false;
                appButtonToolTip = null;
            }
        }
    }
}

#pragma warning restore 1591
