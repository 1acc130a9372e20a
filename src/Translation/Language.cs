/*
 * Defines two languages; English has value 0, so it is the default.
 */
namespace Jaldedor.Translation
{
    public enum Language
    {
        English,
        Chinese
    }
}
