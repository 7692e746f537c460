// Jobs 1 and 2: the start and the sign-in, through the pages on the text platform.
using Xamarin.Forms.Platform.Text;
using Xunit;

namespace App.Tests
{
    public class LoginTests
    {
        [Fact]
        public void StartWithoutKeyAsksForOneUntilAKeyAppears()
        {
            using var app = new AppSession(withKey: false);
            Assert.Contains("необхідно додати Ваш електронний цифровий підпис", app.Do("screen"));
            app.MakeKey("cashier.pfx", "3456789012");
            Assert.Contains("Увійти", TextPlatform.WaitFor("Увійти"));
        }

        [Fact]
        public void WrongPasswordIsRefusedAndTheRightOneListsTheOutlets()
        {
            using var app = new AppSession();
            Assert.Contains("Невірний пароль", app.SignIn("wrong"));
            app.Do("ok");
            Assert.Contains("Ялинка", app.SignIn());
            // Back from the outlets logs out, and the press goes no further.
            string login = app.Do("back");
            Assert.Contains("Увійти", login);
            Assert.DoesNotContain("back not handled", login);
        }
    }
}
