using System;
using System.Runtime.Serialization;

namespace VALMEBEX.Clock
{
	/// <summary>
	/// Исключение
	/// </summary>
	[Serializable]
	public class DeltaClockException : ApplicationException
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

		public DeltaClockException()
			: this(DeltaClockState.Succeeded)
		{
		}

		/// <summary>
		/// Message-only constructors leave Code at its enum default. Code is readonly, so a
		/// constructor is the only place it can be set.
		/// </summary>
		public DeltaClockException(string message) : base(message)
		{
		}

		public DeltaClockException(string message, Exception inner) : base(message, inner)
		{
		}

		protected DeltaClockException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

		/// <summary>
		/// Код сбоя
		/// </summary>
		public readonly DeltaClockState Code;
	}
}
