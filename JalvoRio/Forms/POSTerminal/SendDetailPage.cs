/*
 * Collects an e-mail address or a ten-digit phone number for the channel chosen by the caller,
 * then sends a fiscal receipt through that channel. The constructor builds the form and stores the
 * channel name. EntryFieldChanged reads that name to check the input on each edit and to show or
 * hide the header button. HeaderButtonClick uses the same name to build the receipt text and a
 * link to the tax cabinet, then passes them to the mail client, the SMS app, the clipboard and
 * Viber, or a WhatsApp link. The isSend flag links the click to OnAppearing, so the modal page
 * closes once the user comes back to it.
 */
using System;
using System.Net;
using Core;
using Core.Events;
using JalvoRio.Helpers;
using Plugin.Clipboard;
using Plugin.Messaging;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace JalvoRio.Forms.POSTerminal
{
    public class SendDetailPage : JalvoRio.Views.BaseContentPage
    {
        /// <summary>
        /// The receipt being sent: its creation time and the CHECKHEAD fields (organisation name,
        /// register number, tax order number) fill every message and link.
        /// </summary>
        readonly Logic.POSTerminal.CHECK Check;
        /// <summary>
        /// Must match one of the case labels exactly; any other value gets no input mask, and the
        /// validation in EntryFieldChanged then leaves the header button visible for any text.
        /// </summary>
        readonly string ActionSend;
        readonly Entry entryField;
        /// <summary>
        /// Holds the fixed "+38" country prefix, which the user cannot edit; the send code puts it
        /// in front of the typed number, so "0981234567" becomes "+380981234567".
        /// </summary>
        readonly Entry entryCodeField;
        /// <summary>
        /// Set at the end of HeaderButtonClick and read in OnAppearing to close the page after a
        /// send.
        /// </summary>
        bool isSend = false;
        public SendDetailPage(string action, Logic.POSTerminal.CHECK check)
        {
            ActionSend = action;
            Check = check;
            Label lblAction = new Label
            {
                FontSize = 20,
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.FromRgba(0, 0, 0, 200)
            };
            entryCodeField = new Entry
            {
                HorizontalOptions = LayoutOptions.Start,
                Text = "+38",
                HeightRequest = 40,
                WidthRequest = 50,
                IsEnabled = false,
            };
            entryField = new Entry
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Text = "",
                HeightRequest = 40
            };
            // Hooked up before the switch below sets the channel-specific keyboard and masks; the
            // handler reads ActionSend, which is assigned at the top of the constructor.
            entryField.TextChanged += EntryFieldChanged;
            StackLayout stackEntry = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    entryCodeField,
                    entryField
                }
            };

            Label lblTip = new Label
            {
                FontSize = 14,
                HorizontalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Color.FromRgba(0, 0, 0, 200)
            };

            switch (action)
            {
                case "E-mail":
                    entryField.Text = "";
                    // The prefix is only for phone numbers, so it is hidden for e-mail.
                    entryCodeField.IsVisible = false;
                    lblAction.Text = "Введіть адресу E-mail";
                    lblTip.Text = "На яку буде відправлений чек.";
                    entryField.Placeholder = "mail@mail.com";
                    entryField.Keyboard = Keyboard.Email;
                    break;
                case "SMS":
                case "Viber":
                case "Telegram":
                case "WhatsApp":
                    entryField.Text = "";
                    // The mask of ten X positions and the ten-character cap match the local number
                    // format shown in the placeholder, which the "+38" prefix completes.
                    entryField.Behaviors.Add(new MaskedBehavior() { Mask = new string('X', 10) });
                    entryField.Behaviors.Add(new EntryLengthBehavior() { MaxLength = 10 });
                    lblAction.Text = "Введіть номер телефону";
                    lblTip.Text = "На який буде відправлений чек.";
                    entryField.Placeholder = "0981234567";
                    entryField.Keyboard = Keyboard.Telephone;
                    break;
            }

            ScrollView scroll = new ScrollView()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    Children =
                    {
                        lblAction,
                        stackEntry,
                        lblTip
                    },
                    Spacing = 20,
                    Padding = new Thickness(20),
                }
            };

            // The header button acts as the send button; EntryFieldChanged shows it only while the
            // input is valid.
            SetHeaderButtonText("Надіслати");
            PageTitle = action;
            PageContent = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Children =
                {
                    scroll,
                }
            };
        }

        private void EntryFieldChanged(object sender, TextChangedEventArgs e)
        {
            // Starts as true, so a channel not listed below counts as valid.
            bool isValid = true;
            switch (ActionSend)
            {
                case "E-mail":
                    // Checks the whole current text on each change, not just the newly typed
                    // character.
                    isValid = MyHelpers.IsValidEmail(entryField.Text);
                    break;
                case "SMS":
                case "Viber":
                case "Telegram":
                case "WhatsApp":
                    // Passes once ten or more characters are present, for example "0981234567".
                    isValid = entryField.Text.Length >= 10;
                    break;
            }
            SetHeaderButtonVisible(isValid);
        }

        protected override async void HeaderButtonClick()
        {
            // The base handler runs first, before any message is built.
            base.HeaderButtonClick();

            string fieldText = entryField.Text;
            switch (ActionSend)
            {
                case "E-mail":
                    var emailMessenger = CrossMessaging.Current.EmailMessenger;
                    if (emailMessenger.CanSendEmail)
                    {
                        // Subject example: a receipt created at 14:05 on 3 March 2024 by a named
                        // organisation gets "... 03.03.2024 14:05, виданий <name>"; the name
                        // clause is left out when ORGNM is blank.
                        IEmailMessage emailMessage = new EmailMessageBuilder()
                          .To(fieldText)
                          .Subject("Електронний фіскальний чек від " + Check.DocumentDtCreate.ToString("dd.MM.yyyy HH:mm") + (string.IsNullOrWhiteSpace(Check.CHECKHEAD.ORGNM) ? "" : (", виданий " + Check.CHECKHEAD.ORGNM)))
                          .Body(MyHelpers.GetMsgCheck(Check) + "\r\n" +
                                "https://cabinet.tax.gov.ua/cashregs/check?fn=" + Check.CHECKHEAD.CASHREGISTERNUM + "&id=" + Check.CHECKHEAD.ORDERTAXNUM)
                          .Build();
                        emailMessenger.SendEmail(emailMessage);
                    }
                    else
                    {
                        ShowMessage("Увага!", "Для надсилання E-mail налаштуйте пошту на вашому пристрої.");
                    }
                    break;
                case "SMS":
                    // The SMS is shorter than the other messages: only the header line and the
                    // link, without the GetMsgCheck body.
                    string smsText = "Електронний фіскальний чек від " + Check.DocumentDtCreate.ToString("dd.MM.yyyy HH:mm") + (string.IsNullOrWhiteSpace(Check.CHECKHEAD.ORGNM) ? "" : (", виданий " + Check.CHECKHEAD.ORGNM)) +
                        "\r\nhttps://cabinet.tax.gov.ua/cashregs/check?fn=" + Check.CHECKHEAD.CASHREGISTERNUM + "&id=" + Check.CHECKHEAD.ORDERTAXNUM;
                    var messenger = CrossMessaging.Current.SmsMessenger;
                    if (messenger.CanSendSms)
                    {
                        // The recipient is the "+38" prefix joined with the typed digits.
                        messenger.SendSms(entryCodeField.Text + fieldText, smsText);
                    }
                    else
                    {
                        ShowMessage(null, "Неможливо відправити SMS");
                    }
                    break;
                case "Viber":
                    // The Viber text is the header line, the GetMsgCheck body and the link,
                    // separated by CRLF.
                    string viberText = "Електронний фіскальний чек від " + Check.DocumentDtCreate.ToString("dd.MM.yyyy HH:mm") + (string.IsNullOrWhiteSpace(Check.CHECKHEAD.ORGNM) ? "" : (", виданий " + Check.CHECKHEAD.ORGNM)) + "\r\n" +
                        MyHelpers.GetMsgCheck(Check) + "\r\n" +
                        "https://cabinet.tax.gov.ua/cashregs/check?fn=" + Check.CHECKHEAD.CASHREGISTERNUM + "&id=" + Check.CHECKHEAD.ORDERTAXNUM;
                    try
                    {
                        // The text is copied to the clipboard so the user can paste it.
                        // ShowNextPage is passed to ShowMessage as its callback and opens the
                        // Viber chat.
                        CrossClipboard.Current.SetText(viberText);
                        ShowMessage("Увага!", "Чек скопійовано в буфер обміну. Вставте його в поле введення Viber.", ShowNextPage);
                        async void ShowNextPage(DialogResultType result, object value)
                        {
                            if (Device.RuntimePlatform == "iOS")
                            {
                                // On iOS a platform service first confirms that the viber scheme
                                // can be opened, and then Launcher checks it again before opening.
                                if (DependencyService.Get<IPlatformInfo>().IsOpenUri($"viber://chat?number={entryCodeField.Text + fieldText}"))
                                {
                                    Uri uri = new Uri($"viber://chat?number={entryCodeField.Text + fieldText}");
                                    if (await Launcher.CanOpenAsync(uri))
                                    {
                                        await Launcher.OpenAsync(uri);
                                    }
                                    else
                                    {
                                        ShowMessage("Помилка!", "Не вдалося знайти додаток Viber на вашому пристрої.");
                                    }
                                }
                                else
                                {
                                    ShowMessage("Помилка!", "Не вдалося знайти додаток Viber на вашому пристрої.");
                                }
                            }
                            else if (Device.RuntimePlatform == "Android")
                            {
                                // On Android the plus sign is dropped, so the chat number becomes
                                // "380981234567".
                                Uri uri = new Uri($"viber://chat?number={entryCodeField.Text.Replace("+", "") + fieldText}");
                                if (await Launcher.CanOpenAsync(uri))
                                {
                                    await Launcher.OpenAsync(uri);
                                }
                                else
                                {
                                    ShowMessage("Помилка!", "Не вдалося знайти додаток Viber на вашому пристрої.");
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        ShowMessage("Помилка!", "Не вдалося знайти додаток Viber на вашому пристрої.");
                    }
                    break;
                case "WhatsApp":
                    string text = $"Електронний фіскальний чек від " + Check.DocumentDtCreate.ToString("dd.MM.yyyy HH:mm") + (string.IsNullOrWhiteSpace(Check.CHECKHEAD.ORGNM) ? "" : (", виданий " + Check.CHECKHEAD.ORGNM)) + "\r\n" +
                            MyHelpers.GetMsgCheck(Check) + "\r\n" +
                            "https://cabinet.tax.gov.ua/cashregs/check?fn=" + Check.CHECKHEAD.CASHREGISTERNUM + "&id=" + Check.CHECKHEAD.ORDERTAXNUM;
                    // URL-encoding lets the line breaks, Cyrillic text and the link's "?" and "&"
                    // travel inside the text query parameter without breaking the URI.
                    string encodeText = WebUtility.UrlEncode(text);
                    // The wa.me link takes the number without the plus, for example
                    // wa.me/380981234567?text=...
                    Uri whatsAppUri = new Uri($"https://wa.me/{entryCodeField.Text.Replace("+", "") + fieldText}?text={encodeText}");
                    if (await Launcher.CanOpenAsync(whatsAppUri))
                    {
                        await Launcher.OpenAsync(whatsAppUri);
                    }
                    else
                    {
                        ShowMessage("Помилка!", "Не вдалося знайти додаток WhatsApp на вашому пристрої.");
                    }
                    break;
            }

            // Set after every branch, including those that only showed an error message.
            isSend = true;

            // On Android the page closes right away. Other platforms leave it open until
            // OnAppearing runs with isSend set.
            if (Device.RuntimePlatform == "Android")
                await Navigation.PopModalAsync(false);
        }

        protected override void OnAppearing()
        {
            // Re-enables the form each time the page appears.
            IsDisabledForm = false;
            if (isSend)
            {
                // Closes the page without waiting for the pop to finish when the user returns
                // after a send.
                base.Navigation.PopModalAsync(false);
            }
            base.OnAppearing();
        }

        protected override bool OnBackButtonPressed()
        {
            base.Navigation.PopModalAsync(false);
            // The modal is popped by hand here; true tells the platform the back press is
            // handled, so it does not pop a second page.
            return true;
        }
    }
}
