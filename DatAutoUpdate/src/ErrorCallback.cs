/*
 * Declares a callback signature that takes one error message string and returns nothing.
 */
namespace DatAutoUpdate
{
    public delegate void ErrorCallback(string error);
}
