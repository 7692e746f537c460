/*
 * Ukrainian messages shown when signing in fails: a wrong key password or missing key, an unusable
 * certificate, or no signing certificate.
 */
namespace Language.Desktop
{
    /// <summary>
    /// Sign-in texts.
    /// </summary>
    public static class Authentication
    {
        public static string WrongKeyPass => "Невірний пароль секретного ключа або ключ не знайдено.";
        public static string WrongCert => "Сертифікат не може бути використаний для входу.";
        public static string NoCert => "Не знайдено сертифікат для накладання підпису.";
    }
}
