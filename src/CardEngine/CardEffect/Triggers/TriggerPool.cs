/*
 * Keeps one Unity ObjectPool per trigger type in a static dictionary; each pool is created on
 * first use and resets triggers through ResetCore when they are released. Pools are keyed by the
 * static type argument, so a trigger must be released with the same T it was acquired with.
 */
using System;
using System.Collections.Generic;
using CardEngine.CardEffect.Triggers;
using UnityEngine.Pool;

namespace CardEngine.CardEffect.Triggers
{
	public static class TriggerPool
	{
		private static readonly Dictionary<Type, object> _pools = new();

		public static T Acquire<T>() where T : CardEffectTriggerBase
		{
			return GetPool<T>().Get();
		}

		public static void Release<T>(T trigger) where T : CardEffectTriggerBase
		{
			GetPool<T>().Release(trigger);
		}

		/// <summary>
		/// New instances come from Activator, so each trigger type needs a public parameterless
		/// constructor.
		/// </summary>
		private static ObjectPool<T> GetPool<T>() where T : CardEffectTriggerBase
		{
			var type = typeof(T);

			if (!_pools.TryGetValue(type, out var boxed))
			{
				var pool = new ObjectPool<T>(
					createFunc: () => (T)Activator.CreateInstance(type),
					actionOnGet: null,
					actionOnRelease: t => t.ResetCore(),
					collectionCheck: false,
					defaultCapacity: 128
				);

				_pools[type] = pool;
				return pool;
			}

			return (ObjectPool<T>)boxed;
		}
	}
}
