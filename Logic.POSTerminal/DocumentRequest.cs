namespace Logic.POSTerminal
{
	/// <summary>
	/// Result of asking the server for a document.
	/// </summary>
	public enum DocumentRequestResultCode
	{
		/// <summary>
		/// Успешно
		/// </summary>
		Ok,
		/// <summary>
		/// Документ на момент запроса ещё не был зарегистрирован
		/// </summary>
		OnlineDocumentAbsent,
		/// <summary>
		/// Whether a range of offline numbers was reserved for this terminal.
		/// </summary>
		OfflineNumberReserved,
		OfflineNumberNotReserved,
		/// <summary>
		/// The transactions registrar is not registered on the server.
		/// </summary>
		TransactionsRegistrarNotRegistered
	}

	/// <summary>
	/// Типы запрашиваемых с сервера документов.
	/// </summary>
	public enum DocumentRequestType
	{
		/// <summary>
		/// Проверка доступности
		/// </summary>
		Availability = 0,

		/// <summary>
		/// Запрошенный клиентом документ
		/// </summary>
		OriginalXml = 1,

		/// <summary>
		/// Подписанный сервером документ
		/// </summary>
		SignedByServerXml = 2,

		/// <summary>
		/// Визуализация документа
		/// </summary>
		Visualization = 3,

		/// <summary>
		/// Подписанный клиентом документ
		/// </summary>
		SignedBySenderXml = 4
	}
}
