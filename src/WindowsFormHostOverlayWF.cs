using System.Windows;
using System.Windows.Interop;

namespace MeldeRel
{
    /// <summary>
    /// A borderless Windows Forms window, owned by the WPF window and kept over a WPF element. The
    /// Media Foundation preview draws into the window handle of its child control, which WPF
    /// content does not have. It follows the element's place, size and visibility.
    /// </summary>
    public class WindowsFormHostOverlayWF
    {
        private readonly FrameworkElement m_Element;
        private readonly Window m_Window;
        private readonly System.Windows.Forms.Form m_Form;

        public WindowsFormHostOverlayWF(FrameworkElement element)
        {
            m_Element = element;
            m_Window = Window.GetWindow(element);
            m_Form = new System.Windows.Forms.Form
            {
                FormBorderStyle = System.Windows.Forms.FormBorderStyle.None,
                ShowInTaskbar = false,
                StartPosition = System.Windows.Forms.FormStartPosition.Manual,
                BackColor = System.Drawing.Color.Black
            };

            // Showing with the WPF window as owner keeps the overlay above it. The owner handle is
            // wrapped only for this call.
            var owner = new System.Windows.Forms.NativeWindow();
            owner.AssignHandle(new WindowInteropHelper(m_Window).Handle);
            m_Form.Show(owner);
            owner.ReleaseHandle();
            Visible(m_Element.IsVisible);

            m_Element.IsVisibleChanged += (sender, e) => Visible(m_Element.IsVisible);
            m_Element.LayoutUpdated += (sender, e) => Fit();
            m_Window.LocationChanged += (sender, e) => Fit();
        }

        /// <summary>
        /// The control whose handle the preview renders into; ReBuildChild replaces it.
        /// </summary>
        public System.Windows.Forms.Control Child { get; private set; }

        public void Visible(bool visible)
        {
            m_Form.Visible = visible;
        }

        /// <summary>
        /// Makes a new child control, so the next preview gets a window no earlier one has drawn
        /// into, and fits the overlay to the element's new layout.
        /// </summary>
        public void ReBuildChild()
        {
            if (Child != null)
            {
                m_Form.Controls.Remove(Child);
                Child.Dispose();
            }
            Child = new System.Windows.Forms.Panel
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                BackColor = System.Drawing.Color.Black
            };
            m_Form.Controls.Add(Child);
            m_Element.UpdateLayout();
            Fit();
        }

        /// <summary>
        /// Moves the overlay onto the element, in device pixels on the screen.
        /// </summary>
        private void Fit()
        {
            var source = PresentationSource.FromVisual(m_Window);
            if (source == null)
            {
                return;
            }
            var toDevice = source.CompositionTarget.TransformToDevice;
            var topLeft = new Win32.POINT(toDevice.Transform(m_Element.TranslatePoint(new Point(0, 0), m_Window)));
            Win32.ClientToScreen(new WindowInteropHelper(m_Window).Handle, ref topLeft);
            var size = toDevice.Transform(new Point(m_Element.ActualWidth, m_Element.ActualHeight));
            Win32.MoveWindow(m_Form.Handle, topLeft.X, topLeft.Y, (int)size.X, (int)size.Y, true);
        }
    }
}
