/*
 * Lives configuration: a master enabled flag, three life packs, replenish time and replenish cap,
 * starting lives, and a difficulty cap with three difficulty multipliers. Every JSON key here
 * matches its field name exactly.
 */
using UnityEngine;
using System;
using Evrario;
using System.Linq.Expressions;
using static TensProducts;

namespace TensServerObjects
{
	[Serializable]
	public class LivesSettings : ServerObjectBase
	{
		public bool enabled;
		public LifePack lifePack1;
		public LifePack lifePack2;
		public LifePack lifePack3;
		public long replenishTime;
		public int maxReplenishLives;
		public int startingLives;
		public int difficultyCap;
		public float difficultyMultiplierL;
		public float difficultyMultiplierSix;
		public float difficultyMultiplierZero;
		
		[Serializable]
		public class LifePack : ServerObjectBase
		{
			/// <summary>
			/// A pack's enabled flag is its own and is read separately from LivesSettings.enabled,
			/// so a single pack can be switched off while lives stay on.
			/// </summary>
			public bool enabled;
			public int lives;

			protected override void AddMappings ()
			{
				AddMapping ("enabled", () => enabled);
				AddMapping ("lives", () => lives);
			}
		}

		/// <summary>
		/// The nested LifePack objects are read through LifePack.AddMappings, which supplies their
		/// enabled and lives keys.
		/// </summary>
		protected override void AddMappings ()
		{
			AddMapping ("enabled", () => enabled);
			AddMapping ("lifePack1", () => lifePack1);
			AddMapping ("lifePack2", () => lifePack2);
			AddMapping ("lifePack3", () => lifePack3);
			AddMapping ("replenishTime", () => replenishTime);
			AddMapping ("maxReplenishLives", () => maxReplenishLives);
			AddMapping ("startingLives", () => startingLives);
			AddMapping ("difficultyMultiplierL", () => difficultyMultiplierL);
			AddMapping ("difficultyMultiplierSix", () => difficultyMultiplierSix);
			AddMapping ("difficultyMultiplierZero", () => difficultyMultiplierZero);
			AddMapping ("difficultyCap", () => difficultyCap);
		}
	}
}
