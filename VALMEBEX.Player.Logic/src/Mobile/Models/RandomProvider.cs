/*
 * Supplies random integers from zero up to, but not including, a bound.
 */
using System;

namespace VALMEBEX.Player.Logic.Mobile.Models
{
	public class RandomProvider : IRandomProvider
	{
		private readonly Random _random = new Random();

		public int Next(int maxValue)
		{
			return _random.Next(maxValue);
		}
	}
}
