/*
 * Turns a bound rank into a podium image for WPF bindings. The value's text is parsed as an
 * integer, ranks 1 to 3 each pick a bitmap path, and any other input yields null so no image is
 * shown. The conversion runs one way only.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using EvreRia.Arena.Models;

namespace EvreRia.Arena.Converters
{
    public class RankToImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return null;

            // Parsing the ToString text accepts an int or a numeric string such as "2"; "2.0",
            // "abc" or an empty string fail here and show no image.
            if (!int.TryParse(value.ToString(), out int rank))
                return null;

            string imagePath;

            switch (rank)
            {
                case 1:
                    imagePath = "/Arena/Rankings/Rank1.png";
                    break;

                case 2:
                    imagePath = "/Arena/Rankings/Rank2.png";
                    break;

                case 3:
                    imagePath = "/Arena/Rankings/Rank3.png";
                    break;

                // Zero, negative ranks and ranks of 4 or more have no image.
                default:
                    return null;
            }

            // A new BitmapImage is built on each call from the relative Uri.
            return new BitmapImage(new Uri(imagePath, UriKind.Relative));
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            // Rank bindings must stay one-way, since any write-back throws.
            throw new NotSupportedException();
        }
    }
}
