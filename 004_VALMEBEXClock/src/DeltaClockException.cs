using System;

namespace VALMEBEX.Clock
{
	/// <summary>
	/// Исключение
	/// </summary>
	internal class DeltaClockException : Exception
	{
		/// <summary>
		/// Сообщения
		/// </summary>
		static readonly string[] ErrorMessages = 
		{
			"Operation succeeded",
			"Operation canceled",
			"Force terminated",
			"Operation timeout",
			"Operation is failed",
		};

		public DeltaClockException(DeltaClockState code) : base(ErrorMessages[(int)code])
		{
			Code = code;
		}

		/// <summary>
		/// Код сбоя
		/// </summary>
		public readonly DeltaClockState Code;
	}
}
