/*
 * Fixed Ukrainian captions for the add, done, fiscalize, yes and no buttons, one read-only
 * property each.
 */
namespace Language
{
    /// <summary>
    /// Button captions.
    /// </summary>
    public static class Buttons
    {
        public static string Add => "Додати";
        public static string Done => "Готово";
        public static string Fiscal => "Фіскалізувати";
        public static string Yes => "Так";
        public static string No => "Ні";
    }
}
