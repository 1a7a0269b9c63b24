using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using VALMEBEX.Clock.MFToolkit.Net.Ntp;
using VALMEBEX.Clock.Properties;
using Microsoft.Win32;


namespace VALMEBEX.Clock
{
	/// <summary>
	/// Тип времени
	/// </summary>
	public enum DeltaClockType
	{

		/// <summary>
		/// Онлайн синхронизация с NTP серверами
		/// </summary>
		NtpExact,

		/// <summary>
		/// Оффлайн работа, время правильное
		/// </summary>
		LocalExact,

		/// <summary>
		/// Оффлайн работа, время неправильное
		/// </summary>
		LocalBad,

		/// <summary>
		/// Не синхронизировано, время правильное
		/// </summary>
		NotSyncedExact,

		/// <summary>
		/// Не синхронизировано, время неправильное
		/// </summary>
		NotSyncedBad
	}

	/// <summary>
	/// Значение <see cref="DeltaClock.GetCurrentDateTime"/> и тип времени
	/// </summary>
	public struct DeltaClockDateTime
	{
		public DateTime DateTime;
		public DeltaClockType Type;
	}

	/// <summary>
	/// Синхронизация по сети
	/// </summary>

	public class DeltaClock
	{
		readonly List<string> _ntpServers;
		Thread _threadToInitialize;
		Timer _timerToRefresh;
		readonly ManualResetEvent _timerToRefreshFinished;
		readonly ManualResetEvent _cancelRefreshing;
		int _initializeTimeout; //!< свойство, переменные
		int _refreshStartTime;
		DateTime _lastSynchronization;
		DeltaClockType _clockType;
		readonly Stopwatch _stopwatch;
		readonly DateTime _localTimerStartTime;
		TimeSpan _delta;
		DeltaClockRegUtils _regUtils;

		const int NtpRequestTimeoutMs = 5000;	//!< таймаут сетевого запроса к серверу NTP
		const int RefreshTimeoutWhenOnlineMs = 3600000; //!< таймаут перед обновлением часов, когда доступ в интернет есть
		const int RefreshTimeoutWhenOfflineMs = 300000; //!< таймаут перед обновлением часов, когда доступа в интернет нет

		/// <summary>
		/// Состояние обновилось или система была инициализированна
		/// </summary>
		public event EventHandler InitializeCompleted;

		/// <summary>
		/// Произошла ошибка
		/// </summary>
		public event EventHandler<DeltaClockErrorEventArgs> InitializeError;
		

		/// <summary>
		/// конструктор
		/// </summary>
		/// <param name="settingsRegistryKey">ключ в реестре, где хранятся настройки</param>
		private DeltaClock(RegistryKey settingsRegistryKey)
		{
			_threadToInitialize = null;
			_timerToRefresh = null;
			_timerToRefreshFinished = new ManualResetEvent(false);
			_cancelRefreshing = new ManualResetEvent(false);
			_initializeTimeout = -1;
			_clockType = DeltaClockType.NotSyncedBad;
			_delta = TimeSpan.Zero;

			_regUtils = new DeltaClockRegUtils(settingsRegistryKey);

			//
			// Загрузить список серверов
			//
			_ntpServers = new List<string>(Resources.NtpServers.Split('|'));
			string lastGoodNtpServer = _regUtils.LoadLastGoodNtpServer();
			if (!string.IsNullOrEmpty(lastGoodNtpServer) && !_ntpServers.ToTop(lastGoodNtpServer))
			{
				_ntpServers.Insert(0, lastGoodNtpServer);
			}

			_stopwatch = new Stopwatch();
			_localTimerStartTime = DateTime.UtcNow;
			_stopwatch.Start();

		}

		/// <summary>
		/// Singleton свойство, доступ к только об инициализации
		/// </summary>
		public static DeltaClock Instance
		{
			get;
			private set;
		}

		/// <summary>
		/// Время последней синхронизации (точность 2 сек)
		/// </summary>
		public DateTime LastSynchronization
		{
			get
			{
				return _lastSynchronization;
			}
		}

		/// <summary>
		/// Инициализована ли система (были ли сгенерированы события инициализации <see cref="InitializeCompleted"/> и <see cref="InitializeError"/>
		/// </summary>
		public bool IsInitializationCompleted
		{
			get;
			private set;
		}

		/// <summary>
		/// Инициализация DeltaClock
		/// </summary>
		/// <param name="settingsRegistryKey">ключ в реестре, где хранятся настройки</param>
		/// <param name="timeout">-1 бесконечно</param>
		/// <returns></returns>
		public static void Start(RegistryKey settingsRegistryKey, int timeout = -1)
		{
			//
			// Если уже инициализировано, повторно не запускаем
			//
			if (Instance != null)
			{
				return;
			}
			

			Stop(timeout);

			Instance = new DeltaClock(settingsRegistryKey)
			             	{
			             		IsInitializationCompleted = false,
			             		_initializeTimeout = timeout
			             	};
			Instance._cancelRefreshing.Reset();

			Instance._threadToInitialize = new Thread(Instance.Initialize);
			Instance._threadToInitialize.Start();
		}

		/// <summary>
		/// Остановить вычисление
		/// </summary>
		/// <param name="timeout"></param>
		public static void Stop(int timeout = -1)
		{
			if (Instance == null)
			{
				return;
			}
			
			Instance._cancelRefreshing.Set();
			if (Instance._timerToRefresh != null)
            {
                Instance._timerToRefreshFinished.Reset();
                Instance._timerToRefresh.Dispose(Instance._timerToRefreshFinished);
                if (!Instance._timerToRefreshFinished.WaitOne(-1))
                {
                    Instance._timerToRefresh.Dispose();
                }
				Instance._timerToRefresh = null;
			}

			if (Instance._threadToInitialize != null)
			{
				if (!Instance._threadToInitialize.Join(timeout))
				{
					Instance._threadToInitialize.Abort();
				}
				Instance._threadToInitialize = null;
			}
		}

		/// <summary>
		/// Получить текущее время
		/// </summary>
		/// <returns></returns>
		public DeltaClockDateTime GetCurrentDateTime()
		{
			DeltaClockDateTime deltaClockDateTime = new DeltaClockDateTime
			                                        	{
			                                        		DateTime = _localTimerStartTime + _stopwatch.Elapsed + _delta,
			                                        		Type = _clockType
			                                        	};
			return deltaClockDateTime;
		}

		/// <summary>
		/// Проверить, истек ли таймаут обновления
		/// </summary>
		/// <returns>true - таймаут истек</returns>
		private bool IsRefreshTimeoutElapsed()
		{
			if (_initializeTimeout != -1 && Environment.TickCount - _refreshStartTime >= _initializeTimeout)
			{
                return true;
			}
			return false;
		}

		private int GetRestTimeout()
		{
			//
			// Посчитать сколько осталось прибора времени
			//
			if (_initializeTimeout == -1)
			{
				return -1;
			}

			int restTimeout = _initializeTimeout - (Environment.TickCount - _refreshStartTime);

			if (restTimeout < 0)
			{
				restTimeout = 0;
			}

			return restTimeout;
		}

		/// <summary>
		/// Обновить время
		/// </summary>
		/// <returns></returns>
		private bool RefreshClock()
		{
			bool ntpSucceed = false;
			
			// Timeout
			_refreshStartTime = Environment.TickCount;

			//
			// Попытка перебора тех NTP серверов, которые не ответили,
			// пока не будет сделано попытки со всеми серверами или не будет получено решение
			//
			for (int i = 0; i < _ntpServers.Count; i++)
			{
				//
				// Вычислить таймаут для текущей попытки
				//
				int restTimeout = GetRestTimeout();

				int currentTimeout = (restTimeout == -1) ? NtpRequestTimeoutMs : Math.Min(NtpRequestTimeoutMs, restTimeout);

				if (currentTimeout == 0)
				{
					throw new DeltaClockException(DeltaClockState.Timeout);
				}

				DateTime serverTime;
				try
				{
					serverTime = NtpClient.GetNetworkTime(_ntpServers[i], _cancelRefreshing, currentTimeout);
				}
				catch (NtpClientException ex)
				{
					if (ex.Code == NtpClientCode.Canceled)
					{
						throw new DeltaClockException(DeltaClockState.Canceled);
					}

					continue;
				}

				_delta = serverTime - (_localTimerStartTime + _stopwatch.Elapsed);
				_clockType = DeltaClockType.NtpExact;
				_lastSynchronization = serverTime;
				_regUtils.SaveLastSynchronizationTime(serverTime);
				_regUtils.SaveDeltaTime(_delta);
				
				//
				// Оптимизация поиска рабочего NTP сервера
				//
				if (i != 0)
				{
					_ntpServers.ToTop(_ntpServers[i]);
					_regUtils.SaveLastGoodNtpServer(_ntpServers[0]);
				}

				ntpSucceed = true;
				break;
			}

			if (IsRefreshTimeoutElapsed())
			{
				throw new DeltaClockException(DeltaClockState.Timeout);
			}


			return ntpSucceed;
		}

		/// <summary>
		/// Инициализовать
		/// </summary>
		private void Initialize()
		{
			DeltaClockState state = DeltaClockState.Succeeded;
			try
			{
				//
				// Попытка обновить из сети
				//
				if (!RefreshClock())
				{
					//
					// Обновление не удалось, загружаем из настроек
					//
					DateTime lastSynchronizationTime = _regUtils.LoadLastSynchronizationTime();
					if (lastSynchronizationTime.Ticks == 0)
					{
						// details:
						// первый запуск, до этого часы не синхронизировались
						// Remarks: тоже применимо к старым клиентам
						_clockType = DeltaClockType.NotSyncedBad;
						_delta = TimeSpan.Zero;
					}
					else
					{
						_clockType = DeltaClockType.LocalBad;
						_delta = _regUtils.LoadDeltaTime();
					}

					//
					// Оффлайн работа
					// Попытка подправить системное время по журналу системы
					//
					EventLogAnalyzer eventLogAnalyzer = new EventLogAnalyzer(lastSynchronizationTime, _cancelRefreshing, GetRestTimeout());
					if (eventLogAnalyzer.LastW32TimeSyncTime != EventLogAnalyzer.InvalidTime)
					{
						_clockType = DeltaClockType.LocalExact;
						_lastSynchronization = eventLogAnalyzer.LastW32TimeSyncTime;
						_delta = TimeSpan.Zero;
						_regUtils.SaveLastSynchronizationTime(_lastSynchronization);
						_regUtils.SaveDeltaTime(_delta);
						// details:
						// изменения времени произошли после последнего обновления, но время можно подправить так как есть синхронизация с w32time
					}
					else if (lastSynchronizationTime >= eventLogAnalyzer.MinMonotoneIntervalTime)
					{
						// details:
						// часы не менялись после последней синхронизации
						_clockType = _clockType == DeltaClockType.LocalBad ? DeltaClockType.LocalExact : DeltaClockType.NotSyncedExact;
					}
				}

				int refreshTimeout = _clockType == DeltaClockType.NtpExact ? RefreshTimeoutWhenOnlineMs : RefreshTimeoutWhenOfflineMs;
				_timerToRefresh = new Timer(TimerRefresh, null, refreshTimeout, -1);
			}
			catch (ThreadAbortException)
			{
				state = DeltaClockState.ForceTerminated;
				Thread.ResetAbort();
			}
			catch (Exception)
			{
				state = DeltaClockState.Unknown;
			}
			
            if (state == DeltaClockState.Succeeded)
			{
				IsInitializationCompleted = true;
                if (InitializeCompleted != null)
                {
                    InitializeCompleted(this, new EventArgs());
                }
			}
			else
			{
                if (InitializeError != null)
				{
                    InitializeError(this, new DeltaClockErrorEventArgs(state));
				}
			}
		}

		/// <summary>
		/// Обновление времени
		/// </summary>
		/// <param name="state"></param>
		void TimerRefresh(object state)
		{
			try
			{
				int refreshTimeout = RefreshClock() ?
										RefreshTimeoutWhenOnlineMs :
										RefreshTimeoutWhenOfflineMs;
				_timerToRefresh.Change(refreshTimeout, -1);
			}
			catch
			{
				// Stop cancels the refresh and disposes the timer: it is not set again then
				if (!_cancelRefreshing.WaitOne(0))
				{
					_timerToRefresh.Change(RefreshTimeoutWhenOfflineMs, -1);
				}
			}
		}
	}
}
