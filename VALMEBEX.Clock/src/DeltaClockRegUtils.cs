using System;
using Microsoft.Win32;

namespace VALMEBEX.Clock
{
	/// <summary>
	/// Утилиты для сохранения настроек в регистре
	/// </summary>
	internal class DeltaClockRegUtils
	{
		const string DeltaClockSubkey = "DeltaClock";
		const string LastSynchronizationTimeParamName = "LastSynchronizationClock";
		const string DeltaTimeParamName = "DeltaClock";
		const string LastGoodNtpParamName = "LastNtpServer";
		readonly RegistryKey _settingsRegistryKey;

		/// <summary>
		/// конструктор
		/// </summary>
		/// <param name="settingsRegistryKey">ключ в реестре, где хранятся настройки</param>
		public DeltaClockRegUtils(RegistryKey settingsRegistryKey)
		{
			_settingsRegistryKey = settingsRegistryKey.CreateSubKey(DeltaClockSubkey);
		}

		/// <summary>
		/// Время последней синхронизации системных часов
		/// </summary>
		/// <returns>время с нулевым числом тиков в случае неудачи</returns>
		public DateTime LoadLastSynchronizationTime()
		{
			try
			{
				DateTime value = new DateTime((long)_settingsRegistryKey.GetValue(LastSynchronizationTimeParamName), DateTimeKind.Utc);
				return value;
			}
			catch (Exception)
			{
				return new DateTime(0, DateTimeKind.Utc);
			}    
		}

		/// <summary>
		/// Сохранить время последней синхронизации системных часов
		/// </summary>
		/// <param name="time"></param>
		public void SaveLastSynchronizationTime(DateTime time)
		{
			_settingsRegistryKey.SetValue(LastSynchronizationTimeParamName, time.Ticks, RegistryValueKind.QWord);
		}

		/// <summary>
		/// Разница системного и сетевого (абсолютного) времени.
		/// (Сетевое - системное) в тиках (единица измерения <see cref="DateTime"/> и <see cref="TimeSpan"/>
		/// </summary>
		/// <returns><see cref="TimeSpan.Zero"/> в случае неудачи</returns>
		public TimeSpan LoadDeltaTime()
		{
			try
			{
				TimeSpan value = new TimeSpan((long)_settingsRegistryKey.GetValue(DeltaTimeParamName));
				return value;
			}
			catch (Exception)
			{
				return TimeSpan.Zero;
			}
		}

		/// <summary>
		/// Разница системного и сетевого (абсолютного) времени.
		/// (Сетевое - системное) в тиках 
		/// единица измерения <see cref="DateTime"/> и <see cref="TimeSpan"/>
		/// </summary>
		/// <param name="delta"></param>
		public void SaveDeltaTime(TimeSpan delta)
		{
			_settingsRegistryKey.SetValue(DeltaTimeParamName, delta.Ticks, RegistryValueKind.QWord);
		}

		/// <summary>
		/// Загрузить имя последнего сервера
		/// </summary>
		/// <returns></returns>
		public string LoadLastGoodNtpServer()
		{
			try
			{
				object obj = _settingsRegistryKey.GetValue(LastGoodNtpParamName);
				string value = obj as string;
				return value;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Сохранить имя последнего сервера
		/// </summary>
		/// <param name="ntpServerName"></param>
		public void SaveLastGoodNtpServer(string ntpServerName)
		{
			_settingsRegistryKey.SetValue(LastGoodNtpParamName, ntpServerName, RegistryValueKind.String);
		}


	}
}
