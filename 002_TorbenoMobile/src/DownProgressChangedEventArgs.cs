using System;

namespace Torbeno.Mobile
{
    /// <summary>
    /// Несет информацию об обновлении прогресса скачивания данных
    /// </summary>
    /// <remarks>Наследует класс EventArgs, чтобы не плодить кучу классов для разных типов загружаемого контента, а передавать в EventHandler + событие, в зависимости от типа загружаемого контента</remarks>
    public class DownProgressChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Информация о том, известен ли размер контента для загрузки
        /// </summary>
        /// <returns>True - размер контента не определен; False - размер контента определен верно</returns>
        public bool ProgressNotKnown
        {
            get
            {
                return TotalBytes == -1;
            }
        }
        /// <summary>
        /// Кол-во загруженных данных, в байтах
        /// </summary>
        public Int64 CompletedBytes { get; protected set; }
        /// <summary>
        /// Полный размер загружаемого контента, в байтах
        /// </summary>
        /// <remarks>Если размер контента не определен, то возвращает -1 (<see cref="ProgressNotKnown"/>)</remarks>
        public Int64 TotalBytes { get; protected set; }
        /// <summary>
        /// Процент загруженности данных от полного размера контента
        /// </summary>
        /// <returns>[0;100] - процент загрузки; -1 - если размер контента не известен</returns>
        public int CompletedPercents
        {
            get
            {
                // -1 signals an unknown size so callers can tell it apart from the valid range 0
                // to 100.
                if(ProgressNotKnown)
                    return -1;
                else
                    return (int) Math.Floor((double) (100* CompletedBytes)/TotalBytes);
            }
        }

        #region Logic
        /// <summary>
        /// Простое вычисление факта загрузка данных в любом случае
        /// </summary>
        /// <returns>True - контент загружен, т.е. загруженное кол-во байт <see cref="CompletedBytes"/> == размер контента <see cref="TotalBytes"/>; False - контент не загружен (можно дополнительно проверить значение <see cref="ProgressNotKnown"/>)</returns>
        /// <remarks>Можно использовать до/вместо <see cref="ProgressNotKnown"/>, т.к. в случае пока не определен размер контента (<see cref="ProgressNotKnown"/> == True), сам контент в любом случае не известен, поэтому, по сути, условие <see cref="ProgressNotKnown"/> == TRUE равно условию <see cref="TotalBytes"/> != <see cref="CompletedBytes"/></remarks>
        public bool Completed
        {
            get
            {
                // Only exact equality counts as done; with TotalBytes at -1 this is false for any
                // non-negative CompletedBytes.
                return CompletedBytes == TotalBytes;
            }
        }
        #endregion
        /// <summary>
        /// Создание экземпляра класса для передачи информации об ходе загрузки данных
        /// </summary>
        /// <param name="totalBytes">Полный размер загружаемого контента, в байтах</param>
        /// <param name="completedBytes">Кол-во загруженных данных, в байтах</param>
        public DownProgressChangedEventArgs(Int64 totalBytes, Int64 completedBytes)
        {
            // No check is made that completedBytes stays within totalBytes, so CompletedPercents
            // can exceed 100.
            this.TotalBytes = totalBytes;
            this.CompletedBytes = completedBytes;
        }
    }
}
