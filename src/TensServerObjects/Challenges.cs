/*
 * Server document listing the challenge levels, each a LevelSettings read from "levels". Its cache
 * dependency is the "tens_level_blocks" document.
 */
using UnityEngine;
using System;
using Evrario;
using System.Linq.Expressions;

namespace TensServerObjects
{
	[Serializable]
	public class Challenges : ServerObjectDocument
	{
		public LevelSettings[] levels;

		protected override void AddMappings ()
		{
			base.AddMappings ();

			AddMapping("levels", () => levels);
		}

		public override string[] GetCacheDependecies ()
		{
			return new string[] { "tens_level_blocks" };
		}
	}
}
