namespace Language
{
    /// <summary>
    /// Error texts.
    /// </summary>
    public static class Errors
    {
        public static string Err => "Помилка отримання даних від фіскального сервера.";
    }
}
