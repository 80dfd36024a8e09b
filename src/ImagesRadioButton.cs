/*
 * Radio button that shows an image from the ImagesNormal list in a template part named "img". It
 * picks the second image when checked and the first otherwise, and picks again each time the
 * template is applied or the check state changes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MeldeRel
{
    public class ImagesRadioButton : RadioButton
    {
        #region Property
        /// <summary>
        /// Registered with no default value, so each of these properties stays null until the
        /// instance constructor gives it its own collection.
        /// </summary>
        public static readonly DependencyProperty ImagesNormalProperty = DependencyProperty.Register(
            "ImagesNormal", typeof(ObservableCollection<ImageSource>), typeof(ImagesRadioButton));
        public static readonly DependencyProperty ImagesHoverProperty = DependencyProperty.Register(
            "ImagesHover", typeof(ObservableCollection<ImageSource>), typeof(ImagesRadioButton));
        public static readonly DependencyProperty ImagesPressProperty = DependencyProperty.Register(
            "ImagesPress", typeof(ObservableCollection<ImageSource>), typeof(ImagesRadioButton));
        public static readonly DependencyProperty ImagesDisableProperty = DependencyProperty.Register(
            "ImagesDisable", typeof(ObservableCollection<ImageSource>), typeof(ImagesRadioButton));

        /// <summary>
        /// Template part found in OnApplyTemplate; it stays null when the template has no Image
        /// named "img", and then ChangeIndex leaves the display alone.
        /// </summary>
        private Image m_Image;

        [Category("ImagesButton")]
        public ObservableCollection<ImageSource> ImagesNormal
        {
            get { return (ObservableCollection<ImageSource>)GetValue(ImagesNormalProperty); }
            set { SetValue(ImagesNormalProperty, value); }
        }

        [Category("ImagesButton")]
        public ObservableCollection<ImageSource> ImagesHover
        {
            get { return (ObservableCollection<ImageSource>)GetValue(ImagesHoverProperty); }
            set { SetValue(ImagesHoverProperty, value); }
        }

        [Category("ImagesButton")]
        public ObservableCollection<ImageSource> ImagesPress
        {
            get { return (ObservableCollection<ImageSource>)GetValue(ImagesPressProperty); }
            set { SetValue(ImagesPressProperty, value); }
        }

        [Category("ImagesButton")]
        public ObservableCollection<ImageSource> ImagesDisable
        {
            get { return (ObservableCollection<ImageSource>)GetValue(ImagesDisableProperty); }
            set { SetValue(ImagesDisableProperty, value); }
        }
        #endregion

        static ImagesRadioButton()
        {
            // Points the default style key at this type, so WPF takes the control's look from the
            // style keyed by ImagesRadioButton in the theme dictionary rather than from the
            // RadioButton style.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(
                typeof(ImagesRadioButton), new FrameworkPropertyMetadata(typeof(ImagesRadioButton)));
        }

        public ImagesRadioButton()
        {
            // Each instance builds its own collections here, because a collection set as a
            // metadata default would be one object shared by every button.
            ImagesNormal = new ObservableCollection<ImageSource>();
            ImagesHover = new ObservableCollection<ImageSource>();
            ImagesPress = new ObservableCollection<ImageSource>();
            ImagesDisable = new ObservableCollection<ImageSource>();
        }

        public override void OnApplyTemplate()
        {
            this.m_Image = this.GetTemplateChild("img") as Image;

            ChangeIndex();

            base.OnApplyTemplate();
        }

        private void ChangeIndex()
        {
            // IsChecked is nullable: true gives index 1, while false and null (indeterminate) both
            // give index 0.
            int index = this.IsChecked == true ? 1 : 0;

            // With too few images the current Source is kept. For example, a list holding one
            // image shows it while unchecked, and checking leaves that same image because Count 1
            // is not greater than index 1.
            if (ImagesNormal != null && this.m_Image != null && ImagesNormal.Count > index)
            {
                this.m_Image.Source = ImagesNormal[index];
            }
        }

        protected override void OnChecked(RoutedEventArgs e)
        {
            // The image is refreshed before the base call, so Checked handlers already find the
            // new Source set.
            ChangeIndex();
            base.OnChecked(e);
        }

        protected override void OnUnchecked(RoutedEventArgs e)
        {
            ChangeIndex();
            base.OnUnchecked(e);
        }           
    }
}
