/*
 * Defines message box enums; Yes and No carry the explicit values 6 and 7.
 */
using System.Windows;

namespace System.Windows
{
    public enum MessageBoxButton { OK, OKCancel }

    public enum MessageBoxResult { None, OK, Cancel, Yes = 6, No = 7 }
}
