using System;
using System.Globalization;
using System.Windows.Data;

namespace ffxvScout.Pages
{
	/// <summary>
	/// Formats a byte count as a size string with B, KB, MB or GB.
	/// </summary>
	public class SizeToValueConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var dvalue = double.Parse(value.ToString());

			var count = 0;
			do
			{
				dvalue /= 1024;
				count++;
			} while (dvalue >= 1);
			// The loop divides once too often, so one step is undone: 2048 ends at 0.00195 with
			// count 2, then becomes 2 with count 1, giving "2 KB"; 0 and 1 end with count 0, in B.
			dvalue *= 1024;
			count -= 1;

			if (count == 0)
				return dvalue.ToString() + " B";
			else if (count == 1)
				return dvalue.ToString() + " KB";
			else if (count == 2)
				return dvalue.ToString() + " MB";
			else if (count == 3)
				return dvalue.ToString() + " GB";

			return dvalue.ToString();
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return long.Parse(value as string, NumberStyles.HexNumber);
		}
	}
}
