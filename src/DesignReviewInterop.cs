/*
 * Wraps ribbon, quick-access toolbar, menu browser and digital-signature objects behind interface
 * types. Each wrapper holds one private target object, either a bridge or a ribbon, and forwards
 * every public call to it only when that target is non-null. Calls made while the target is unset
 * therefore do nothing, and query methods answer false. The ribbon host also keeps a saved
 * window-procedure value that OnDestroy writes back to the hosted window through SetWindowLongW.
 * It also holds a composite viewer reference that SetCompositeViewer sets.
 */
#pragma warning disable 1591

namespace DesignReview
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Declares no members; Release accepts this type and acts only when the object behind it is a
    /// DigitalSignaturesInterop.
    /// </summary>
    public interface IDesignReviewDigitalSignatures
    {
    }

    public partial class DigitalSignaturesInterop : IDesignReviewDigitalSignatures
    {
        internal static void Release(IDesignReviewDigitalSignatures digitalSignatures)
        {
            // The as-cast yields null both for a null argument and for any other implementation of
            // the interface, so Destroy is reached only for DigitalSignaturesInterop instances and
            // no exception is raised otherwise.
            DigitalSignaturesInterop interop = digitalSignatures as DigitalSignaturesInterop;
            if (interop != null)
            {
                interop.Destroy();
            }
        }
    }

    /// <summary>
    /// Declares no members; the toolbar operations are public methods of DesignReviewQATBarImpl
    /// itself.
    /// </summary>
    public interface IDesignReviewQATBar
    {
    }

    public partial class DesignReviewQATBarImpl : IDesignReviewQATBar
    {
        /// <summary>
        /// Target of every toolbar call below; while it is null each method is a no-op.
        /// </summary>
        private DesignReviewQATBarBridge bridge;

        public void LoadDefaultContent()
        {
            if (bridge != null)
            {
                bridge.LoadDefaultContent();
            }
        }

        public void EnableCommand(string id, bool enabled)
        {
            if (bridge != null)
            {
                bridge.EnableCommand(id, enabled);
            }
        }

        public void ToggleCommand(string id, bool toggled)
        {
            if (bridge != null)
            {
                bridge.ToggleCommand(id, toggled);
            }
        }

        public void ShowCommand(string id, bool visible)
        {
            if (bridge != null)
            {
                bridge.ShowCommand(id, visible);
            }
        }

        /// <summary>
        /// Returns the bridge's answer; with no bridge the viewer is not passed anywhere and the
        /// result is false.
        /// </summary>
        public bool SetViewer(IAdDwfViewer viewer)
        {
            if (bridge != null)
            {
                return bridge.SetViewer(viewer);
            }
            return false;
        }
    }

    /// <summary>
    /// Declares no members; the menu operations are public methods of DesignReviewMenuBrowserImpl.
    /// </summary>
    public interface IDesignReviewMenuBrowser
    {
    }

    public partial class DesignReviewMenuBrowserImpl : IDesignReviewMenuBrowser
    {
        /// <summary>
        /// Target of every menu call below; each method checks it for null first, so nothing
        /// happens while it is unset.
        /// </summary>
        private DesignReviewMenuBrowserBridge bridge;

        public void SetViewer(IAdDwfViewer viewer)
        {
            if (bridge != null)
            {
                bridge.SetViewer(viewer);
            }
        }

        public void EnableMenuItem(string id, bool enabled)
        {
            if (bridge != null)
            {
                bridge.EnableMenuItem(id, enabled);
            }
        }

        public void ShowMenuItem(string id, bool visible)
        {
            if (bridge != null)
            {
                bridge.ShowMenuItem(id, visible);
            }
        }

        /// <summary>
        /// BeginUpdateRecentDocument, AddRecentDocument and EndUpdateRecentDocument are forwarded
        /// one by one in the order the caller makes them; this class keeps no state between them
        /// and does not check that begin and end are paired.
        /// </summary>
        public void BeginUpdateRecentDocument()
        {
            if (bridge != null)
            {
                bridge.BeginUpdateRecentDocument();
            }
        }

        public void AddRecentDocument(string path, bool isOpening)
        {
            if (bridge != null)
            {
                bridge.AddRecentDocument(path, isOpening);
            }
        }

        public void EndUpdateRecentDocument()
        {
            if (bridge != null)
            {
                bridge.EndUpdateRecentDocument();
            }
        }

        public void ShowAppButtonTooltip()
        {
            if (bridge != null)
            {
                bridge.ShowAppButtonTooltip();
            }
        }

        public void CloseAppButtonTooltip()
        {
            if (bridge != null)
            {
                bridge.CloseAppButtonTooltip();
            }
        }
    }

    /// <summary>
    /// Declares no members; the ribbon operations are public methods of CDesignReviewRibbonHost.
    /// </summary>
    public interface IDesignReviewRibbonHost
    {
    }

    public partial class CDesignReviewRibbonHost : IDesignReviewRibbonHost
    {
        /// <summary>
        /// Index -4 is the Win32 GWLP_WNDPROC slot, which makes SetWindowLongW replace the window
        /// procedure of the target window.
        /// </summary>
        private const int GWLP_WNDPROC = -4;

        /// <summary>
        /// SetLastError lets the Win32 error code of a failed call be read through
        /// Marshal.GetLastWin32Error; the procedure address travels in a 32-bit int.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SetWindowLongW(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// Stored by SetCompositeViewer; may be null.
        /// </summary>
        private IECompositeViewer compositeViewer;
        private DesignReviewRibbon ribbon;
        private RibbonHwndSource hwndSource;
        /// <summary>
        /// Window procedure to put back in OnDestroy; zero means there is nothing to restore.
        /// </summary>
        private int originalWindowProc;
        /// <summary>
        /// Exposed through HostWindow; OnDestroy resets it to IntPtr.Zero after restoring the
        /// window procedure.
        /// </summary>
        private IntPtr hostWindow;

        public int OriginalWindowProc
        {
            get { return originalWindowProc; }
        }

        public IntPtr HostWindow
        {
            get { return hostWindow; }
            set { hostWindow = value; }
        }

        /// <summary>
        /// Has the message-handler shape (message, wParam, lParam, handled); it builds the ribbon
        /// through CreateRibbon and always returns 0, leaving handled untouched.
        /// </summary>
        internal int OnCreate(uint message, uint wParam, int lParam, ref int handled)
        {
            CreateRibbon();
            return 0;
        }

        internal int OnDestroy(uint message, uint wParam, int lParam, ref int handled)
        {
            // The zero check keeps an unsaved value from being written, and clearing
            // originalWindowProc afterwards makes a second OnDestroy skip the SetWindowLongW call.
            if (originalWindowProc != 0)
            {
                // Uses hwndSource.Handle, so hwndSource must still be set whenever a procedure was
                // saved.
                SetWindowLongW(hwndSource.Handle, GWLP_WNDPROC, originalWindowProc);
                originalWindowProc = 0;
                hostWindow = IntPtr.Zero;
            }
            return 0;
        }

        /// <summary>
        /// This and the following ribbon methods forward to ribbon only when it exists; with no
        /// ribbon they silently do nothing.
        /// </summary>
        public void ShowContextualTab(string id, bool show)
        {
            if (ribbon != null)
            {
                ribbon.ShowContextualTab(id, show);
            }
        }

        public void ShowTab(string id, bool show)
        {
            if (ribbon != null)
            {
                ribbon.ShowTab(id, show);
            }
        }

        public void EnableTab(string id, bool enable)
        {
            if (ribbon != null)
            {
                ribbon.EnableTab(id, enable);
            }
        }

        public void SetIsPanelEnabled(bool enabled)
        {
            if (ribbon != null)
            {
                ribbon.SetIsPanelEnabled(enabled);
            }
        }

        public void UpdateCommandState(int commandFlag, string id, bool show)
        {
            if (ribbon != null)
            {
                ribbon.UpdateCommandState(commandFlag, id, show);
            }
        }

        public void ProcessKey(IntPtr message)
        {
            if (ribbon != null)
            {
                ribbon.ProcessKey(message);
            }
        }

        /// <summary>
        /// Short-circuits to false when no ribbon exists, as IsRibbonGetFocus and
        /// DoesRibbonControlAcceptKeyboardInput also do.
        /// </summary>
        public bool IsKeyTipsVisible()
        {
            return ribbon != null && ribbon.IsKeyTipsVisible();
        }

        public bool IsRibbonGetFocus()
        {
            return ribbon != null && ribbon.IsRibbonGetFocus();
        }

        public void SetActiveRibbon()
        {
            if (ribbon != null)
            {
                ribbon.SetActiveRibbon();
            }
        }

        public void UnpinPanels()
        {
            if (ribbon != null)
            {
                ribbon.UnpinPanels();
            }
        }

        public void SetKeyTipsVisible(bool visible)
        {
            if (ribbon != null)
            {
                ribbon.SetKeyTipsVisible(visible);
            }
        }

        public bool DoesRibbonControlAcceptKeyboardInput()
        {
            return ribbon != null && ribbon.DoesRibbonControlAcceptKeyboardInput();
        }

        public void SetEmbeddedUI(int uiMode)
        {
            if (ribbon != null)
            {
                ribbon.SetEmbeddedUI(uiMode);
            }
        }

        public void SetCurrentTheme(int theme)
        {
            if (ribbon != null)
            {
                ribbon.SetCurrentTheme(theme);
            }
        }

        public void LoadRibbonState(string file)
        {
            if (ribbon != null)
            {
                ribbon.LoadRibbonState(file);
            }
        }

        public void SaveRibbonState(string file)
        {
            if (ribbon != null)
            {
                ribbon.SaveRibbonState(file);
            }
        }

        /// <summary>
        /// With no ribbon nothing happens. A null file picks the parameterless ribbon.Load
        /// overload, and any other value, including an empty string, goes to Load(file).
        /// </summary>
        public void Load(string file)
        {
            if (ribbon == null)
            {
                return;
            }
            if (file == null)
            {
                ribbon.Load();
            }
            else
            {
                ribbon.Load(file);
            }
        }

        public void LoadRibbonContent(string ribbonContent)
        {
            if (ribbon != null)
            {
                ribbon.LoadRibbonContent(ribbonContent);
            }
        }

        /// <summary>
        /// Stores the viewer even when it is null, which clears the previous one, and reports
        /// whether a viewer is now held; unlike the other methods it does not depend on the ribbon.
        /// </summary>
        public bool SetCompositeViewer(IECompositeViewer viewer)
        {
            compositeViewer = viewer;
            return compositeViewer != null;
        }

        public void AddWorkspaceItem(string commandId, string name)
        {
            if (ribbon != null)
            {
                ribbon.AddWorkspaceItem(commandId, name);
            }
        }

        public void RemoveWorkspaceItem(int workspaceIndex)
        {
            if (ribbon != null)
            {
                ribbon.RemoveWorkspaceItem(workspaceIndex);
            }
        }

        public void ShowHelp(string helpSource, string helpTopic)
        {
            if (ribbon != null)
            {
                ribbon.ShowHelp(helpSource, helpTopic);
            }
        }

        public void HostWindowMoved()
        {
            if (ribbon != null)
            {
                ribbon.HostWindowMoved();
            }
        }

        public void AddAnimationItem(string name, bool addSelectAnimationText)
        {
            if (ribbon != null)
            {
                ribbon.AddAnimationItem(name, addSelectAnimationText);
            }
        }

        public void RemoveSelectAnimationText()
        {
            if (ribbon != null)
            {
                ribbon.RemoveSelectAnimationText();
            }
        }

        public void ResetAnimationItems()
        {
            if (ribbon != null)
            {
                ribbon.ResetAnimationItems();
            }
        }

        public void SetAnimationItemsCurSel(int currentSel)
        {
            if (ribbon != null)
            {
                ribbon.SetAnimationItemsCurSel(currentSel);
            }
        }

        public void UpdateUIValue(string name, int value)
        {
            if (ribbon != null)
            {
                ribbon.UpdateUIValue(name, value);
            }
        }

        public void AddMenuItem(string parentId, string id, string text)
        {
            if (ribbon != null)
            {
                ribbon.AddMenuItem(parentId, id, text);
            }
        }

        public void RemoveMenuItems(string id)
        {
            if (ribbon != null)
            {
                ribbon.RemoveMenuItems(id);
            }
        }

        public void RenameWorkspaceItem(int workspaceIndex, string newName)
        {
            if (ribbon != null)
            {
                ribbon.RenameWorkspaceItem(workspaceIndex, newName);
            }
        }

        public void UpdateUIWithNoValue(string id)
        {
            if (ribbon != null)
            {
                ribbon.UpdateUIWithNoValue(id);
            }
        }

        public void UpdateWorkspaceListCurrent(int layoutIndex)
        {
            if (ribbon != null)
            {
                ribbon.UpdateWorkspaceListCurrent(layoutIndex);
            }
        }
    }
}

#pragma warning restore 1591
