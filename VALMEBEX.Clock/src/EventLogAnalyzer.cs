using System;
using System.Diagnostics;
using System.Threading;

namespace VALMEBEX.Clock
{
	/// <summary>
	/// Анализатор журнала событий Windows
	/// </summary>
	internal class EventLogAnalyzer
	{
        public static readonly DateTime InvalidTime = new DateTime(0, DateTimeKind.Unspecified);

		/// <summary>
		/// Имя журнала безопасности
		/// </summary>
		const string SecurityLogName = @"Security";

		/// <summary>
		/// Имя системного журнала
		/// </summary>
		const string SystemLogName = @"System";

		/// <summary>
		/// Секунд игнорировать при чтении журнала (как ошибка в системном времени)
		/// </summary>
		const int SecondsToIgnoreWhileReadingEventLog = 5;

		/// <summary>
		/// Событие синхронизации w32time
		/// </summary>
		const int W32TimeUpdateCategory = 35;

		/// <summary>
		/// Часть имени источника синхронизации с w32time
		/// </summary>
		const string W32TimeSourceNameContains = "Time";

		/// <summary>
		/// Записи источника EventLog пропускаются
		/// </summary>
		const string SkipEventLogSource = "EventLog";

		private readonly WaitHandle _cancelEvent;
		private readonly int _timeout;
		private readonly int _startTime;

		private delegate void CancelOperationIfNeeded();

		private readonly CancelOperationIfNeeded _cancelOperationIfNeeded;

		readonly DateTime _minTimeToAnalyze;
		DateTime _minMonotoneIntervalTime;
		DateTime _lastW32TimeSyncTime;
        
		/// <summary>
        /// конструктор
        /// </summary>
        /// <param name="minTimeToAnalyze">просматриваем журнал событий с этого момента</param>
        public EventLogAnalyzer(DateTime minTimeToAnalyze, WaitHandle cancelEvent = null, int timeout = -1)
		{
			_cancelEvent = cancelEvent;
			_timeout = timeout;
			if (_cancelEvent == null)
			{
				if (_timeout == -1)
				{
					// абсолютно не требуется
					_cancelOperationIfNeeded = CancelOperationIfNeededNone;
				}
				else
				{
					// нужен только таймаут
					_cancelOperationIfNeeded = CancelOperationIfNeededOnlyTimeout;
				}
			}
			else if (_timeout == -1)
			{
				// только внешняя отмена
				_cancelOperationIfNeeded = CancelOperationIfNeededOnlyCancel;
			}
			else
			{
				// нужно все
				_cancelOperationIfNeeded = CancelOperationIfNeededAll;
			}

			
			_minTimeToAnalyze = minTimeToAnalyze;
            _startTime = Environment.TickCount;             
            Analyze();   
			
        }

		/// <summary>
		/// Модно высчитать часы пользователя по этому времени
		/// </summary>
		public DateTime MinMonotoneIntervalTime
		{
			get
			{
				return _minMonotoneIntervalTime;
			}
		}

		/// <summary>
		/// если часы не менялись со времени этого события, то их можно подправить по w32time
		/// </summary>
		public DateTime LastW32TimeSyncTime
		{
			get
			{
				return _lastW32TimeSyncTime;
			}
		}


        /// <summary>
        /// Главная функция. Анализирует журнал событий.
        /// </summary>
		private void Analyze()
        {
			DateTime minMonotoneIntervalTimeSecurity;
            AnalyzeSecurity(out minMonotoneIntervalTimeSecurity);

			DateTime minMonotoneIntervalTimeSystem;
            AnalyzeSystem(out minMonotoneIntervalTimeSystem);

			_minMonotoneIntervalTime = (minMonotoneIntervalTimeSecurity > minMonotoneIntervalTimeSystem) ? minMonotoneIntervalTimeSecurity : minMonotoneIntervalTimeSystem;
        }

		/// <summary>
        /// Анализирует журнал безопасности.
        /// </summary>
		private void AnalyzeSecurity(out DateTime minMototoneIntervalTime)
        {
            minMototoneIntervalTime = InvalidTime;

			//
			// Взять последнюю запись и установить минимальный интервал времени,
			// в котором часы менялись
			//
			if (!EventLog.Exists(SecurityLogName))
			{
				return;
			}

            using (EventLog securityLog = new EventLog(SecurityLogName))
			{
				if (securityLog.Entries.Count == 0)
				{
					return;
				}
				
				minMototoneIntervalTime = securityLog.Entries[securityLog.Entries.Count - 1].TimeGenerated.ToUniversalTime();
				TimeSpan secondsToIgnore = new TimeSpan(0, 0, 0, SecondsToIgnoreWhileReadingEventLog);
				
				//
				// Просмотр всех записей по порядку, установление, что минимальный интервал,
				// в котором часы не менялись
				//
				for (int i = securityLog.Entries.Count - 2; i >= 0; i--)
				{
                    _cancelOperationIfNeeded();
					DateTime currentEventTime = securityLog.Entries[i].TimeGenerated.ToUniversalTime();
					if (currentEventTime > minMototoneIntervalTime + secondsToIgnore)
					{
						return;
					}
					
                    minMototoneIntervalTime = currentEventTime;
                    if (minMototoneIntervalTime <= _minTimeToAnalyze)
					{
						return;
					}
				}
			}
        }

		/// <summary>
        /// Анализирует системный журнал событий.
        /// </summary>
        private void AnalyzeSystem(out DateTime minMototoneIntervalTime)
        {
            minMototoneIntervalTime = InvalidTime;
			_lastW32TimeSyncTime = InvalidTime;
			
			//
			// Взять последнюю запись и установить минимальный интервал времени,
			// в котором часы менялись
			//
			if (!EventLog.Exists(SystemLogName))
			{
				return;
			}

			using (EventLog systemLog = new EventLog(SystemLogName))
			{
				if (systemLog.Entries.Count == 0)
				{
					return;
				}

				minMototoneIntervalTime = systemLog.Entries[systemLog.Entries.Count - 1].TimeGenerated.ToUniversalTime();
				TimeSpan secondsToIgnore = new TimeSpan(0, 0, 0, SecondsToIgnoreWhileReadingEventLog);
				bool lastW32TimeSyncTimeInitialized = true;

				//
				// Просмотр всех записей по порядку, установление, что минимальный интервал,
				// в котором часы не менялись
				//
				for (int i = systemLog.Entries.Count - 2; i >= 0; i--)
				{
                    _cancelOperationIfNeeded();
                    
                    EventLogEntry eventEntry = systemLog.Entries[i];

					if (eventEntry.Source == SkipEventLogSource)
					{
						continue;
					}

					DateTime currentEventTime = eventEntry.TimeGenerated.ToUniversalTime();

					//
					// Смотрим время последней синхронизации с W32Time
					//
					if (lastW32TimeSyncTimeInitialized &&
						eventEntry.InstanceId == W32TimeUpdateCategory && 
						eventEntry.Source.IndexOf(W32TimeSourceNameContains, StringComparison.InvariantCultureIgnoreCase) >= 0)
					{
						_lastW32TimeSyncTime = currentEventTime;
						lastW32TimeSyncTimeInitialized = false;
					}

					if (currentEventTime > minMototoneIntervalTime + secondsToIgnore)
					{
						return;
					}
					
					minMototoneIntervalTime = currentEventTime;
                    if (minMototoneIntervalTime <= _minTimeToAnalyze)
					{
						return;
					}
				}
			}
        }

        #region CancelOperationHelpers


        /// <summary>
        /// Батут, ничего не делает
        /// </summary>
        private void CancelOperationIfNeededNone()
        {
        }

        /// <summary>
        /// Проверить, не произошел ли таймаут операции,
        /// если да то бьросить исключение
        /// отмена не нужна
        /// </summary>
        private void CancelOperationIfNeededOnlyTimeout()
        {
            if (Environment.TickCount - _startTime > _timeout)
            {
                throw new DeltaClockException(DeltaClockState.Timeout);
            }
        }

        /// <summary>
        /// бросить исключение, если операция была отменена
        /// таймаут операции не нужен
        /// </summary>
        private void CancelOperationIfNeededOnlyCancel()
        {
            if (_cancelEvent.WaitOne(0))
            {
                throw new DeltaClockException(DeltaClockState.Canceled);
            }
        }

        /// <summary>
        /// Проверить, не была ли операция отменена и не произошел ли таймаут,
        /// если да то бьросить исключение
        /// </summary>
        private void CancelOperationIfNeededAll()
        {
            if (_cancelEvent.WaitOne(0))
            {
                throw new DeltaClockException(DeltaClockState.Canceled);
            }

            if (Environment.TickCount - _startTime > _timeout)
            {
                throw new DeltaClockException(DeltaClockState.Timeout);
            }
        }
        #endregion
	}
}
