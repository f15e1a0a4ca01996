/*
 * Contract for converting one untyped value into another, returned as object.
 */
namespace Ellemex.MediaLibrary
{
    internal interface IValueConverter
    {
        object Convert(object value);
    }
}
