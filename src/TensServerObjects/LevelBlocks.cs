/*
 * Server document mapping string names to block templates, each with an integer value, an effect
 * string and a direction string that GetDirection turns into a GridPiece.Direction.
 */
using UnityEngine;
using System.Collections.Generic;
using Evrario;
using System.Linq.Expressions;

namespace TensServerObjects
{
	public class LevelBlocks : ServerObjectDocument
	{
		public Dictionary<string, LevelBlockTemplate> blocks;

		protected override void AddMappings ()
		{
			base.AddMappings ();

			AddMapping("blocks", () => blocks);
		}
	}

	public class LevelBlockTemplate : ServerObjectBase
	{
		public int value;
		public string effect;
		public string direction;

		protected override void AddMappings ()
		{
			AddMapping("effect", () => effect);
			AddMapping("direction", () => direction);
			AddMapping("value", () => value);
		}

		/// <summary>
		/// The direction the document names ("up", "down", "left" or "right"); NONE for any other.
		/// </summary>
		public GridPiece.Direction GetDirection()
		{
			GridPiece.Direction result;
			// Case is ignored, so "Up" and "UP" both parse. A null or unmatched string makes
			// TryParse return false, giving NONE.
			return System.Enum.TryParse(direction, true, out result) ? result : GridPiece.Direction.NONE;
		}
	}
}
