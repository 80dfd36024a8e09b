/*
 * Provides a button that steps through integer states on each click. For the current state, it
 * shows an image chosen by whether the button is disabled, pressed, hovered or idle. Each of these
 * conditions has its own list of images indexed by State, and the template must contain an Image
 * named img for any image to appear. A click advances State, wrapping by the count of normal
 * images. The change updates the image through the property callback, and then the bubbling
 * StateClick event is raised with the new state.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MeldeRel
{
    /// <summary>
    /// Event data for StateClick; State holds the button's state after the click has advanced it.
    /// </summary>
    public class StateClickRoutedEventArgs: RoutedEventArgs
    {
        public StateClickRoutedEventArgs(RoutedEvent routedEvent, object source) : base(routedEvent, source)
        {
        }
        public int State
        {
            get;set;
        }
    }
    public class ImagesButton : Button
    {
        /// <summary>
        /// Images shown when the button is enabled and idle; their count also sets how many states
        /// a click cycles through.
        /// </summary>
        public static readonly DependencyProperty ImagesNormalProperty = DependencyProperty.Register(nameof(ImagesNormal),
                                                        typeof(ObservableCollection<ImageSource>),
                                                        typeof(ImagesButton));
        [Category("ImagesButton")]
        public ObservableCollection<ImageSource> ImagesNormal
        {
            get { return (ObservableCollection<ImageSource>)GetValue(ImagesNormalProperty); }
            set { SetValue(ImagesNormalProperty, value); }
        }

        public static readonly DependencyProperty ImagesHoverProperty = DependencyProperty.Register(nameof(ImagesHover),
                                                        typeof(ObservableCollection<ImageSource>),
                                                        typeof(ImagesButton));
        [Category("ImagesButton")]
        public ObservableCollection<ImageSource> ImagesHover
        {
            get { return (ObservableCollection<ImageSource>)GetValue(ImagesHoverProperty); }
            set { SetValue(ImagesHoverProperty, value); }
        }

        public static readonly DependencyProperty ImagesPressProperty = DependencyProperty.Register(nameof(ImagesPress),
                                                               typeof(ObservableCollection<ImageSource>),
                                                               typeof(ImagesButton));
        [Category("ImagesButton")]
        public ObservableCollection<ImageSource> ImagesPress
        {
            get { return (ObservableCollection<ImageSource>)GetValue(ImagesPressProperty); }
            set { SetValue(ImagesPressProperty, value); }
        }

        public static readonly DependencyProperty ImagesDisableProperty = DependencyProperty.Register(nameof(ImagesDisable),
                                                               typeof(ObservableCollection<ImageSource>),
                                                               typeof(ImagesButton));
        [Category("ImagesButton")]
        public ObservableCollection<ImageSource> ImagesDisable
        {
            get { return (ObservableCollection<ImageSource>)GetValue(ImagesDisableProperty); }
            set { SetValue(ImagesDisableProperty, value); }
        }

        /// <summary>
        /// Binds two-way by default, so a bound source follows clicks; each change of value
        /// re-selects the image through StatePropertyChange.
        /// </summary>
        public static readonly DependencyProperty StateProperty = DependencyProperty.Register(nameof(State),
                                                               typeof(int),
                                                               typeof(ImagesButton),
                                                               new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, new PropertyChangedCallback(StatePropertyChange)));
        [Category("ImagesButton")]
        public int State
        {
            get { return (int)GetValue(StateProperty); }
            set { SetValue(StateProperty, value); }
        }
        private static void StatePropertyChange(object obj, DependencyPropertyChangedEventArgs args)
        {
            ((ImagesButton)obj).ChangeIndex();
        }

        /// <summary>
        /// Uses the bubbling strategy, so handlers on parent elements also receive it.
        /// </summary>
        public static readonly RoutedEvent StateClickRoutedEvent =EventManager.RegisterRoutedEvent("StateClick", RoutingStrategy.Bubble, typeof(StateClickRoutedEventHandler), typeof(ImagesButton));

        public event StateClickRoutedEventHandler StateClick
        {
            add { AddHandler(StateClickRoutedEvent,value); }
            remove { RemoveHandler(StateClickRoutedEvent,value); }
        }

        public delegate void StateClickRoutedEventHandler(object sender, StateClickRoutedEventArgs e);
        /// <summary>
        /// Points the default style key at this type, so the template comes from a style keyed to
        /// ImagesButton.
        /// </summary>
        static ImagesButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(ImagesButton), new FrameworkPropertyMetadata(typeof(ImagesButton)));
        }
        /// <summary>
        /// Each instance gets its own empty lists, so buttons never share one collection and the
        /// lists are never null.
        /// </summary>
        public ImagesButton()
        {
            ImagesNormal = new ObservableCollection<ImageSource>();
            ImagesHover = new ObservableCollection<ImageSource>();
            ImagesPress = new ObservableCollection<ImageSource>();
            ImagesDisable = new ObservableCollection<ImageSource>();
        }



        System.Windows.Controls.Image m_Image;

        /// <summary>
        /// The image part is found before the base call, and the image is picked at once, so the
        /// first image appears as soon as the template is applied. Without an element named img,
        /// m_Image stays null and ChangeIndex does nothing.
        /// </summary>
        public override void OnApplyTemplate()
        {
            m_Image = GetTemplateChild("img") as System.Windows.Controls.Image;

            base.OnApplyTemplate();
            this.IsEnabledChanged += ImagesButton_IsEnabledChanged;
            ChangeIndex();
        }

        private void ImagesButton_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ChangeIndex();
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            ChangeIndex();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            ChangeIndex();
            base.OnMouseLeave(e);
        }
        /// <summary>
        /// Re-selects the image on press and on release, so the pressed list is used only while the
        /// button is held.
        /// </summary>
        protected override void OnIsPressedChanged(DependencyPropertyChangedEventArgs e)
        {
            ChangeIndex();
            base.OnIsPressedChanged(e);
        }

        /// <summary>
        /// When disabled, it uses ImagesDisable[State]. It falls back to ImagesNormal[State] if the
        /// disabled list is empty, or to ImagesDisable[0] if that list is non-empty but too short;
        /// for example, State 2 with two disabled images shows ImagesDisable[0]. When enabled, it
        /// prefers pressed, then hover, then normal, and it leaves the current image in place if no
        /// list has an entry for State.
        /// </summary>
        void ChangeIndex()
        {
            if (m_Image == null)
                return;
            if (!IsEnabled)
            {
                if (ImagesDisable.Count > State)
                {
                    m_Image.Source = ImagesDisable[State];
                }
                else  if(ImagesDisable.Count == 0)
                {
                    // As when enabled, the current image is kept if no normal image exists for State.
                    if (ImagesNormal.Count > State)
                        m_Image.Source = ImagesNormal[State];
                }
                else
                {
                    m_Image.Source = ImagesDisable[0];
                }
            }
            else
            {
                if (IsPressed && ImagesPress.Count > State)
                {
                    m_Image.Source = ImagesPress[State];
                }
                else if (IsMouseOver && ImagesHover.Count > State)
                {
                    m_Image.Source = ImagesHover[State];
                }
                else//預設
                {
                    if (ImagesNormal.Count > State)
                        m_Image.Source = ImagesNormal[State];
                }
            }
        }

        /// <summary>
        /// Wraps by ImagesNormal.Count: with three images State goes 0, 1, 2, 0, and with none it
        /// stays 0. base.OnClick is not called, so the Button's Click event and Command are not
        /// raised, and listeners use StateClick instead.
        /// </summary>
        protected override void OnClick()
        {
            var value = State + 1;
            if (value >= ImagesNormal.Count)
            {
                State = 0;
            }
            else
            {
                State = value;
            }

            // State is set before the event is raised, so handlers see the new value and the image
            // has already changed.
            var newRoutedEventArgs = new StateClickRoutedEventArgs(StateClickRoutedEvent, this);
            newRoutedEventArgs.State = State;
            RaiseEvent(newRoutedEventArgs);
        }

    }
}
