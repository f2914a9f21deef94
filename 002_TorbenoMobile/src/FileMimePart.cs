using System;
using System.Threading.Tasks;
using System.IO;

namespace Torbeno.Mobile
{
    /// <summary>
    /// Часть, сформированая на основе содержимого из файла
    /// </summary>
    public class FileMimePart: MimePart
    {
        /// <summary>
        /// Путь к файлу с содержимым элемента
        /// </summary>
        public Uri FilePath { get; protected set; }

        /// <summary>
        /// Получение размера содержимого
        /// </summary>
        public async override Task<long> GetDataBytesAsync()
        {
            // Getting the size opens a fresh stream and disposes it; the stream must support
            // Length, or this throws.
            using (Stream fileStream = await OpenDataAsync())
            {
                return fileStream.Length;
            }
        }

        /// <summary>
        /// Функция, отвечающая за формирование потока Чтения
        /// </summary>
        private readonly Func<Uri, Task<Stream>> GetStreamAsync;

        /// <summary>
        /// Создание экземпляра класса, для формирования данных из файла
        /// </summary>
        /// <param name="filePath">Путь к файлу с содержимым</param>
        /// <param name="getStream">Функция, отвечающая за формирование потока чтения</param>
        public FileMimePart(Uri filePath, Func<Uri, Task<Stream>> getStream)
        {
            this.FilePath = filePath;
            // The factory is stored and called on each open, so every call gets a new stream the
            // caller must dispose.
            this.GetStreamAsync = getStream;
        }

        /// <summary>
        /// Открытие потока для чтения данных содержимого из файла
        /// </summary>
        public override Task<Stream> OpenDataAsync()
        {
            // Each call asks the factory for a new stream from the same path, so an upload can
            // read the content more than once.
            return GetStreamAsync(FilePath);
        }
    }
}
