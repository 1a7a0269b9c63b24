using System;

namespace VALMEBEX.Clock
{
	/// <summary>
	/// Состояния системы 
	/// </summary>
	public enum DeltaClockState
	{
		Succeeded,
		Canceled,
		ForceTerminated,
		Timeout,
		Unknown
	}

	/// <summary>
	/// Параметры ошибки инициализации <see cref="DeltaClock"/>
	/// </summary>
	public class DeltaClockErrorEventArgs : EventArgs
	{
		/// <summary>
		/// Состояние
		/// </summary>
		public readonly DeltaClockState State;

		/// <summary>
		/// конструктор
		/// </summary>
		/// <param name="state"></param>
		public DeltaClockErrorEventArgs(DeltaClockState state)
		{
			State = state;
		}
		/// <summary>
		/// Красивое имя
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			return State.ToString();
		}
	}
}
