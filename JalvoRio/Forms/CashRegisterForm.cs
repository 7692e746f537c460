/*
 * Shows a page that lists a tax object's cash registers, sorted by local number, and lets the user
 * enter one. Picking a register has three routes. In offline mode for the stored register, or when
 * POSTerminalService.ViewClosed is set, the register menu opens at once. Otherwise the register's
 * status is requested from the server, and ProcessEnterToCash catches up missing checks, resets
 * offline bookkeeping and decides from shift state and keys whether the user may enter.
 * IsDisabledForm blocks repeat taps while work is pending, and rroStt carries the fetched status
 * across the callbacks and dialogs.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;
using JalvoRio.Helpers;
using JalvoRio.Views;

using Logic.POSTerminal;
using JalvoRio.Model;
using Plugin.Clipboard;
using Xamarin.Essentials;
using JalvoRio.Forms.POSTerminal;
using System.Net;

namespace JalvoRio.Forms
{
	public class CashRegisterForm : BaseContentPage
	{
		readonly private MainMenuForm _mainForm;
		readonly private TaxObjectItem _TaxObjectItem;

		ListView CashRegisterView;
		
		/// <summary>
		/// Status from the latest successful server reply. It is written in the OnSelectedItem
		/// callback and read by ProcessEnterToCash and its dialog callbacks, so a later selection
		/// replaces it.
		/// </summary>
		private RequestStatusRRO rroStt;
		/// <summary>
		/// Both fields are assigned before SetView because SetView reads _TaxObjectItem.
		/// </summary>
		public CashRegisterForm(MainMenuForm mainForm, TaxObjectItem taxObjectItem)
		{
			_TaxObjectItem = taxObjectItem;
			_mainForm = mainForm;

			SetView();
		}

		public void SetView()
		{
			SetHeaderBackButtonVisible(true);
			ObservableCollection<MyMenuItem> source = new ObservableCollection<MyMenuItem>();
			// Rows are ordered by NumLocal, and the title joins the menu label, the local number
			// and the fiscal number; the registrar itself travels in Item for OnSelectedItem.
			foreach (var it in _TaxObjectItem.TransactionsRegistrars.OrderBy(o => o.NumLocal))
				source.Add(new MyMenuItem() { Id = it.NumLocal, Title = Language.POSTerminal.Menu.Cashbox + " " + it.NumLocal.ToString() + " ФН " + it.NumFiscal.ToString(), Item = it, Icon = ImageSource.FromResource("JalvoRio.Images.POSTerminal.pos-terminal.png") });

			CashRegisterView = new ListView { SeparatorVisibility = SeparatorVisibility.None, HasUnevenRows = true };
			CashRegisterView.VerticalOptions = LayoutOptions.Start;
			CashRegisterView.ItemTemplate = new DataTemplate(() =>
			{
				Label nameLabel = new Label
				{
					VerticalOptions = LayoutOptions.Center,
					TextColor = Color.FromRgba(0, 0, 0, 250),
					FontSize = 16
				};
				nameLabel.SetBinding(Label.TextProperty, "Title");
				Image iconImage = new Image
				{
					Source = ImageSource.FromResource("JalvoRio.Images.detail.png"),
					HorizontalOptions = LayoutOptions.Start,
					VerticalOptions = LayoutOptions.Center,
					HeightRequest = 34,
					WidthRequest = 34,
					Aspect = Aspect.AspectFit
				};
				iconImage.SetBinding(Image.SourceProperty, "Icon");

				StackLayout desc = new StackLayout
				{
					VerticalOptions = LayoutOptions.CenterAndExpand,
					Padding = new Thickness(0),
					Orientation = StackOrientation.Horizontal,
					Children =
					{
						iconImage,
						new StackLayout
						{
							VerticalOptions = LayoutOptions.Center,
							HorizontalOptions = LayoutOptions.StartAndExpand,
							Spacing = 0,
							Padding = new Thickness(10, 0),
							Children =
							{
								nameLabel
							}
						},
						new Image()
						{
							Source = ImageSource.FromResource("JalvoRio.Images.detail.png"),
							HorizontalOptions = LayoutOptions.End,
							VerticalOptions = LayoutOptions.Center,
							HeightRequest = 17,
							Aspect = Aspect.AspectFit,
						}
					}
				};
				return desc.GetViewCell();
			});
			CashRegisterView.ItemsSource = source;
			// Selecting a row runs OnSelectedItem.
			CashRegisterView.ItemSelected += OnSelectedItem;
			CashRegisterView.BackgroundColor = Color.FromHex("#FFffffff");
			ContentView contentView = new ContentView() { Padding = new Thickness(0), Content = CashRegisterView };


			Image shoppingCartImage = new Image
			{
				WidthRequest = 50,
				HeightRequest = 50,
				HorizontalOptions = LayoutOptions.EndAndExpand,
				Source = ImageSource.FromResource("JalvoRio.Images.nomenclature.png"),
			};
			shoppingCartImage.GestureRecognizers.Add(new TapGestureRecognizer()
			{
				Command = new Command((o) =>
				{
					// Opening the nomenclature list is not gated by IsDisabledForm.
					Navigation.PushAsync(new NomenclatureListForm(), true);
				})
			});
			StackLayout btnsSL = new StackLayout { VerticalOptions = LayoutOptions.End, HorizontalOptions = LayoutOptions.FillAndExpand, Orientation = StackOrientation.Horizontal, Padding = new Thickness(0, 0, 25, 25), Children = { shoppingCartImage } };

			PageTitle = _TaxObjectItem.Name;

			this.PageContent = new StackLayout { VerticalOptions = LayoutOptions.FillAndExpand, Children = { contentView, btnsSL } };
			// Selection is enabled only after the list and its handler exist.
			IsDisabledForm = false;
		}

		protected override void OnAppearing()
		{
			// Clears the guard when the page shows again, which covers paths that push the menu
			// without clearing it, such as entry to a closed shift.
			IsDisabledForm = false;
			base.OnAppearing();
		}

		protected override bool OnBackButtonPressed()
		{
			// The tax object is dropped only when no send is running, an offline register is
			// known, Store reports nothing left to send for it, and the app is online; in any
			// other case it is kept. ViewClosed is reset in every case.
			if (
				((!_EnvrService.OfflineData.StartSend)
					&& (_EnvrService.OfflineData.RRO != null)
					&& (!Store.NeedSendOfflineData(_EnvrService.OfflineData.RROState.NextLocalNumForSend, _EnvrService.OfflineData.RRO.NumFiscal, _EnvrService.OfflineData.RROState.OfflineSessionId))
					&& (!_EnvrService.OfflineMode)
				)
			)
				POSTerminalService.TaxObjectItem = null;

			POSTerminalService.ViewClosed = false;

			return base.OnBackButtonPressed();
		}

		public void OnSelectedItem(object sender, SelectedItemChangedEventArgs e)
		{
			// Clearing the selection lets the same row be tapped again; the null selection this
			// raises fails the MyMenuItem match below and does nothing.
			if(sender is ListView listView)
				listView.SelectedItem = null;

			// A request or navigation is already in progress, so further taps are ignored.
			if (IsDisabledForm)
				return;

			if (e.SelectedItem is MyMenuItem item)
			{
				if (item.Item is TransactionsRegistrarItem itemObject)
				{
					IsDisabledForm = true;
					ShowMask();
					// In offline mode, picking the register held in offline data skips the server;
					// the menu opens with the shift state stored locally.
					if ((itemObject.NumFiscal == _EnvrService.OfflineData?.RRO?.NumFiscal) && _EnvrService.OfflineMode)
					{
						Device.BeginInvokeOnMainThread(() => {
							HideMask();
							Navigation.PushAsync(new CashRegisterMenuForm(_mainForm, _EnvrService.OfflineData.RROState.ShiftState == CashRegisterState.Opened), true);
						});
						return;
					}
					
					// With ViewClosed set, no status is requested: the register is taken as is,
					// its stored state becomes a fresh closed shift, and the menu opens for a
					// closed shift.
					if (POSTerminalService.ViewClosed)
					{
						POSTerminalService.CashRegisterItem = itemObject;								
						_EnvrService.OfflineData.RROState = new RequestStatusRRO() { ShiftState = CashRegisterState.Closed};
						Navigation.PushAsync(new CashRegisterMenuForm(_mainForm, false), true);
						HideMask();
						return;
					}
					else
						_EnvrService.GetRequestStatusRRO(delegate (POSTerminalResponseObjects response)
							{
								// The success callback moves to the main thread because it hides
								// the mask, shows alerts and navigates.
								Device.BeginInvokeOnMainThread(() =>
								{
									HideMask();
									if (response.StatusCode == HttpStatusCode.OK)
									{
										// The reply goes through an XML round trip before it is
										// kept in rroStt; a null result is reported as a generic
										// error.
										var resultXml = _EnvrService.SerializeXML<RequestStatusRRO>(response.Response as RequestStatusRRO);
										rroStt = _EnvrService.DeserializeXML<RequestStatusRRO>(resultXml);

										if (rroStt != null)
										{
											// A register that forbids offline work is refused
											// outright, because entry requires offline support.
											if (!rroStt.OfflineSupported)
											{
												DisplayAlert("Увага!", "Касі \"" + itemObject.NumFiscal.ToString() + " №" + itemObject.NumLocal.ToString() + " " + itemObject.Name + "\" заборонено роботу в режимі офлайн." + Environment.NewLine + "Робота каси з такою забороною не підтримується. " + Environment.NewLine + "Для продовження роботи необхідно зняти заборону роботи в режимі офлайн за допомогою форми 1-ПРРО.", "OK");
												IsDisabledForm = false;
												return;
											}
											ProcessEnterToCash(itemObject);
										}
										else
										{
											IsDisabledForm = false;
											DisplayAlert("Помилка!", Language.Errors.Err, "OK");
										}

									}
									else
									{
										IsDisabledForm = false;
										DisplayAlert("Помилка!", response.Message, "OK");
									}
								});
							},
							itemObject.NumFiscal,
							delegate (POSTerminalResponseObjects response, OfflineAnswerDelegate answerDelegate)
							{
								// The failure callback clears the mask and the guard and shows the
								// server message.
								Device.BeginInvokeOnMainThread(() =>
								{
									HideMask();
									IsDisabledForm = false;
									DisplayAlert("Помилка!", response.Message, "OK");
								});
							}
						);
					// The guard stays set after the request starts; only the callbacks clear it.
					return;
				}
				// The row carried no registrar, so the guard is released and an error is shown.
				IsDisabledForm = false;
				DisplayAlert("Помилка!", "CashRegisterItem null", "OK");
				return;
			}
		}

		private void ProcessEnterToCash(TransactionsRegistrarItem itemObject)
		{
			#region synchronize		
			// offset is the number after the last locally stored check. For example, last stored 5
			// gives offset 6; with server NextLocalNum 9, checks 6, 7 and 8 are processed and the
			// loop stops at 9. A stored number of 0 or less gives offset of at most 1, which skips
			// the catch-up.
			long offset = Store.GetLastCheckNum(itemObject.NumFiscal) + 1;
			if ((offset > 1) && (rroStt.NextLocalNum > offset))
			{
				bool syncFailed = false;
				while (!syncFailed && (offset < rroStt?.NextLocalNum))
				{
					// Each processed check advances offset and the service's next check number.
					// The first failure stops the loop without advancing, so the next attempt
					// resumes from that check.
					if (_EnvrService.ProcessCheckByNum(offset, itemObject.NumFiscal))
					{
						offset++;
						POSTerminalService.SetNextCheckNum(offset);
					}
					else
					{
						syncFailed = true;
					}
				}
				// A failed catch-up ends the entry attempt without applying rroStt to the service.
				if (syncFailed)
				{					
					ShowMessage("Увага!", "Відсутній зв'язок з фіскальним сервером, спробуйте пізніше.", null);
					IsDisabledForm = false;
					return;
				}
				else
				{
					ShowMessage("", "Cинхронізацію завершено.", null);
				}

			}
			#endregion synchronize

			#region BeginOffineDocID

			// If the last stored check was made online, no offline session is pending. The offline
			// document counter is zeroed, the begin ID is cleared, offline numbering restarts at
			// 1, and the result is saved.
			CHECK checkObj = Store.GetLastCheck(itemObject.NumFiscal);
			if ((checkObj != null) && !checkObj.CHECKHEAD.OFFLINE)
			{
				POSTerminalService.OfflineSessionData.DocNumToCheck = 0;
				POSTerminalService.OfflineSessionData.BeginOfflineDocID = null;
				POSTerminalService.OfflineSessionData.RROState.OfflineNextLocalNum = 1;
				Store.SaveOfflineData(POSTerminalService.OfflineSessionData);
			}
			#endregion BeginOffineDocID

			// The service adopts the server's state and numbering; a missing offline number counts
			// as 1.
			_EnvrService.OfflineData.RROState = rroStt;
			POSTerminalService.SetNextCheckNum(rroStt.NextLocalNum);
			POSTerminalService.SetNextOfflineCheckNum(rroStt.OfflineNextLocalNum ?? 1);


			//якщо в обраної РРО є незавершена оффлайн сесія запропонувати її завершити
			if (_EnvrService.OfflineData.RROState.OfflineNextLocalNum > 1)
			{
				// Yes sends the end of the offline session and then applies the access rules. No
				// applies the same rules without closing the session.
				ShowMessageYesNo("", string.Format("На РРО з фіскальним номером {0} не завершено офлайн сесію.", itemObject.NumFiscal) + "\r\nЗавершити офлайн сесію?",
					delegate (Core.DialogResultType resultDialog, object value) {
						if (resultDialog == Core.DialogResultType.Yes)
						{
							// Value is safe here because the enclosing comparison with 1 is false
							// for null.
							POSTerminalService.SetNextOfflineCheckNum(_EnvrService.OfflineData.RROState.OfflineNextLocalNum.Value);
							POSTerminalService.CashRegisterItem = itemObject;

							// Ends the offline session at the current time, using the server's
							// next local number. The first delegate runs on success and the second
							// on failure.
							ReturnToOnline.SendDocForEndOffline(DateTime.Now, _EnvrService.OfflineData.RROState.NextLocalNum, delegate()
							{
								Device.BeginInvokeOnMainThread(() =>
								{
									// After the offline session is closed, an open shift is
									// entered only by the cashier whose key opened it or a chief
									// cashier. A closed shift is entered only if the status name
									// matches the current certificate's name.
									if (rroStt.ShiftState == CashRegisterState.Opened && (rroStt.SubjectKeyId == Core.Crypto.Cert.SubjectKeyId || rroStt.ChiefCashier))
									{
										Navigation.PushAsync(new CashRegisterMenuForm(_mainForm, rroStt.ShiftState == CashRegisterState.Opened), true);
									}
									else
									{
										if (rroStt.ShiftState != CashRegisterState.Opened && rroStt.Name == Core.Crypto.Cert.Name)
										{
											Navigation.PushAsync(new CashRegisterMenuForm(_mainForm, rroStt.ShiftState == CashRegisterState.Opened), true);
											IsDisabledForm = false;
										}
										else
										{
											// On refusal, the register set before the send is
											// cleared so the service holds no register the user
											// cannot use.
											POSTerminalService.CashRegisterItem = null;
											IsDisabledForm = false;
											DisplayAlert("Увага!", Language.POSTerminal.Menu.ForTheCashierAlreadyWorking + rroStt.Name, "OK");
										}
									}
								});
							}, delegate ()
							{
								DisplayAlert("Увага!", "Помилка завершення офлайн сесії", "OK");
								IsDisabledForm = false;
								});
						}
						else
						{
							if (rroStt.ShiftState == CashRegisterState.Closed)
							{
								POSTerminalService.CashRegisterItem = itemObject;
								Navigation.PushAsync(new CashRegisterMenuForm(_mainForm, rroStt.ShiftState == CashRegisterState.Opened), true);
							}
							else
							{
								if (rroStt.SubjectKeyId == Core.Crypto.Cert.SubjectKeyId || rroStt.ChiefCashier)
								{
									POSTerminalService.CashRegisterItem = itemObject;
									Navigation.PushAsync(new CashRegisterMenuForm(_mainForm, rroStt.ShiftState == CashRegisterState.Opened), true);
									IsDisabledForm = false;
								}
								else
								{
									IsDisabledForm = false;
									DisplayAlert("Увага!", Language.POSTerminal.Menu.ForTheCashierAlreadyWorking + rroStt.Name, "OK");
								}
							}
							// The No branch releases the guard on every path.
							IsDisabledForm = false;
						}
					});
				// Returns so the access rules below do not run a second time after the dialog.
				return;
			}
			//При закритій зміні вибір каси доступний перша, особа що обрала касу, у квитанцію фіскального номера каси при відкритті зміни записує себе
			if (rroStt.ShiftState == CashRegisterState.Closed)
			{
				POSTerminalService.CashRegisterItem = itemObject;
				// A closed shift is open to any user; the guard is released by OnAppearing when
				// the page returns.
				Navigation.PushAsync(new CashRegisterMenuForm(_mainForm, rroStt.ShiftState == CashRegisterState.Opened), true);
			}

			//При відкритій зміні каса доступна лише кассиру який відкрив зміну
			else
			{
				// An open shift admits only the user whose key matches the SubjectKeyId that
				// opened it, or a chief cashier; anyone else sees who is working.
				if (rroStt.SubjectKeyId == Core.Crypto.Cert.SubjectKeyId || rroStt.ChiefCashier)
				{
					POSTerminalService.CashRegisterItem = itemObject;
					Navigation.PushAsync(new CashRegisterMenuForm(_mainForm, rroStt.ShiftState == CashRegisterState.Opened), true);
					IsDisabledForm = false;
				}
				else
				{
					IsDisabledForm = false;
					DisplayAlert("Увага!", Language.POSTerminal.Menu.ForTheCashierAlreadyWorking + rroStt.Name, "OK");
				}
			}
		}
	}
}
