namespace MinoVel.ChannelHost
{
	/// <summary>
	/// Результат загрузки драйвера на сервере - этот класс отправляется клиенту при попытке загрузить сервер
	/// </summary>
	internal class DriverStartResult
	{
		#region Модели

		private static readonly DriverStartResult _errorNoDll;
		private static readonly DriverStartResult _errorNoType;
		private static readonly DriverStartResult _empty;

		static DriverStartResult()
		{
			_errorNoType = new DriverStartResult
			{
				Error = "Не удалось загрузить драйвер, так как в переданной библиотеке не нашлось типа, реализующего интерфейс IChannelLogics"
			};
			_errorNoDll = new DriverStartResult
			{
				Error = "Не удалось загрузить драйвер, так как отсутствтует библиотека драйвера канала"
			};
			_empty = new DriverStartResult();
		}

		public string DriverVersion { get; set; }

		public string DriverName { get; set; }

		public string Error { get; set; }

		/// <summary>
		/// Признак успешной загрузки дайвера
		/// </summary>
		public bool LoadSuccess { get { return !string.IsNullOrEmpty(DriverName); } }

		/// <summary>
		/// Ошибка - отсутствует библиотека
		/// </summary>
		public static DriverStartResult ErrorNoDll { get { return _errorNoDll; } }
		/// <summary>
		/// Ошибка - отсутствует встроенный тип
		/// </summary>
		public static DriverStartResult ErrorNoType { get { return _errorNoType; } }
		/// <summary>
		/// Пустой результат
		/// </summary>
		public static DriverStartResult Empty { get { return _empty; } }

		public static DriverStartResult GetErrorDllLoad(string error)
		{
			return new DriverStartResult
			{
				Error = "Не удалось загрузить драйвер, так как не удалось загрузить библиотеку, причина: "+ error
			};
		}
		public static DriverStartResult GetErrorTypeLoad(string error)
		{
			return new DriverStartResult
			{
				Error = "Не удалось загрузить драйвер, причина: " + error
			};
		}

		#endregion

	}
}
