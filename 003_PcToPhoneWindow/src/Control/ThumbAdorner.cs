using PcToPhoneWindow.ViewModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace PcToPhoneWindow.Control
{
    /// <summary>
    /// Delete icon drawn on the key-map thumb under the mouse (KeyMapControl.Thumb_MouseEnter).
    /// A click on it removes that key through KeyMapControl.doDeleteItem.
    /// </summary>
    public class ThumbAdorner : Adorner
    {
        private const double IconSize = 16;

        /// <summary>
        /// The direction wheel draws its picture 20 inside the thumb and keeps its top corners
        /// for the +/- buttons, so its icon goes to the picture's lower right corner.
        /// </summary>
        private const double DirectionInset = 20;

        private readonly VisualCollection visuals;
        private readonly Button deleteIcon;
        private readonly KeyMapControl owner;
        private bool isDirectionKey;

        public ThumbAdorner(UIElement thumb, KeyMapControl owner) : base(thumb)
        {
            this.owner = owner;
            visuals = new VisualCollection(this);
            deleteIcon = new Button
            {
                Content = "×",
                Width = IconSize,
                Height = IconSize,
                Padding = new Thickness(0),
                FontSize = 10,
                Cursor = Cursors.Hand,
                Visibility = Visibility.Hidden
            };
            deleteIcon.Click += DeleteIcon_Click;
            visuals.Add(deleteIcon);
        }

        public void ShowImage()
        {
            deleteIcon.Visibility = Visibility.Visible;
        }

        public void HideImage()
        {
            deleteIcon.Visibility = Visibility.Hidden;
        }

        public void updateisDirectionKey(bool isDirection)
        {
            isDirectionKey = isDirection;
            InvalidateArrange();
        }

        private void DeleteIcon_Click(object sender, RoutedEventArgs e)
        {
            Thumb thumb = AdornedElement as Thumb;
            KeyMapItem item = thumb?.Tag as KeyMapItem;
            if (item == null)
            {
                return;
            }
            HideImage();
            owner.doDeleteItem(item.Key, thumb);
        }

        protected override int VisualChildrenCount
        {
            get { return visuals.Count; }
        }

        protected override Visual GetVisualChild(int index)
        {
            return visuals[index];
        }

        protected override Size MeasureOverride(Size constraint)
        {
            deleteIcon.Measure(new Size(IconSize, IconSize));
            return AdornedElement.RenderSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            Size size = AdornedElement.RenderSize;
            double x = size.Width - IconSize / 2;
            double y = -IconSize / 2;
            if (isDirectionKey)
            {
                x = size.Width - DirectionInset - IconSize / 2;
                y = size.Height - DirectionInset - IconSize / 2;
            }
            deleteIcon.Arrange(new Rect(x, y, IconSize, IconSize));
            return finalSize;
        }
    }
}
