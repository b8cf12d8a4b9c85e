using System;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Windows.Data;

namespace ffxvScout.Pages
{
	public class ByteToStringConverter : IValueConverter
	{
		#region IValueConverter Members

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var bytes = value as byte[];
			if (bytes == null)
				return string.Empty;

			// Writes two lowercase hex digits per byte, so {0x0a, 0xff} becomes "0aff". The
			// capacity matches that exact length.
			var hex = new StringBuilder(bytes.Length * 2);
			foreach (var b in bytes)
				hex.AppendFormat("{0:x2}", b);

			return hex.ToString();
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var hex = value as string;
			// Reads two characters at each even offset, so "0aff" gives {0x0a, 0xff}. Text of odd
			// length, as while typing, leaves the source as it was.
			if (hex.Length % 2 != 0)
				return Binding.DoNothing;
			return Enumerable.Range(0, hex.Length).
				Where(x => x % 2 == 0).
				Select(x => System.Convert.ToByte(hex.Substring(x, 2), 16)).
				ToArray();
		}

		#endregion
	}
}
