using System.Windows.Media;

namespace Style
{
    /*
     * A style in the style list: its thumbnail and its name.
     */
    public class MyModelImages
    {
        public ImageSource Image { get; set; }
        public string Name { get; set; }
    }
}
