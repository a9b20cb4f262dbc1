/*
 * Wraps an image name in a read-only property set once by the constructor.
 */
namespace Mind
{
    public class ImageViewModel
    {
        public ImageViewModel(string image)
        {
            this.ImageName = image;
        }

        public string ImageName { get; }
    }
}
