/*
 * Enumerates twenty avatar images that the static constructor builds from pack URIs in the
 * resource assembly. Every instance yields the same shared static list.
 */
using System.Collections;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace solbetix.View;

public class UserAvatarCollection : IEnumerable<ImageSource>
{
    static UserAvatarCollection()
    {
        for (int i = 1; i <= 20; i++)
        {
            // The format {i:00} pads the number to two digits, so i = 7 gives avatar07.png.
            string s = $"pack://application:,,,/solbetix.Res;component/Icons/Avatars/avatar{i:00}.png";
            var uri = new System.Uri(s);
            ImageList.Add(new BitmapImage(uri));
        }
    }

    /// <summary>
    /// Static field initializers run before the static constructor body, so this list exists when
    /// the loop adds to it.
    /// </summary>
    static readonly List<ImageSource> ImageList = new List<ImageSource>();

    public IEnumerator<ImageSource> GetEnumerator()
    {
        return ImageList.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }
}
