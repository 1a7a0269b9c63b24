using System;
using System.Collections.Generic;

namespace VALMEBEX.Clock
{
	/// <summary>
	/// Extends to <see cref="List{T}"/>
	/// </summary>
	internal static class ListExtensions
	{
		/// <summary>
		/// Находит первый item который == указанному, 
		/// из за перемены местами он становится первым
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="list"></param>
		/// <param name="item"></param>
		/// <returns>true в случае успеха </returns>
		public static bool ToTop<T>(this List<T> list, T item)
			where T : IComparable
		{
			if (list == null || list.Count == 0)
			{
				return false;
			}

			int itemIndex = list.FindIndex(0, x => (x.CompareTo(item) == 0) );
			if (itemIndex < 0)
			{
				return false;
			}

			T t = list[0];
			list[0] = item;
			list[itemIndex] = t;

			return true;
		}
	}
}
