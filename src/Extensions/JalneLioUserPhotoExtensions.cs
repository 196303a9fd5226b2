using System;
using System.IO;
using System.Windows.Media.Imaging;
using jalneLio.Service.Contracts.Front.Data;

namespace Brarovo.CashServer.PaymentSystem.jalneLio.Extensions
{
	/// <summary>Класс расширений для <see cref="JalneLioUserPhoto" />.</summary>
	static class JalneLioUserPhotoExtensions
	{
		/// <summary>Преобразовать в объект типа <see cref="BitmapImage" />.</summary>
		/// <param name="jalneLioUserPhoto">Фотография пользователя jalneLio.</param>
		/// <returns>Объект типа <see cref="BitmapImage"/>.</returns>
		public static BitmapImage ToBitmapImage(this JalneLioUserPhoto jalneLioUserPhoto)
		{
			// A null photo throws. A photo whose bytes are null fails in the MemoryStream
			// constructor instead.
			if (jalneLioUserPhoto == null)
            {
				throw new ArgumentNullException(nameof(jalneLioUserPhoto));
            }
			// OnLoad decodes the whole image during EndInit, so the stream can be disposed when
			// the using block ends. Clearing StreamSource keeps the image from holding the
			// disposed stream.
			using (MemoryStream memoryStream = new MemoryStream(jalneLioUserPhoto.Photo))
			{
				BitmapImage bitmapImage = new BitmapImage();
				bitmapImage.BeginInit();
				bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
				bitmapImage.StreamSource = memoryStream;
				bitmapImage.EndInit();
				bitmapImage.StreamSource = null;
				return bitmapImage;
			}
		}
	}
}
