/*
 * Settings for one level: number and shape spawn probabilities, grid size and per-cell data, the
 * star play requirement and thresholds, and the level number. The JSON keys are snake_case while
 * the fields are camelCase, so only the mapping strings tie them together. Challenges.levels and
 * GameSettings' expertSettings and levelSettings use this type.
 */
using UnityEngine;
using System;
using Evrario;
using System.Linq.Expressions;

namespace TensServerObjects
{
	[Serializable]
	public class LevelSettings : ServerObjectBase
	{
		public float[] numberProbabilities;
		public float[] shapeProbabilities;
		public GridData[] gridData;
		public int gridWidth;
		public int gridHeight;
		public int starPlayRequirement;
		public int[] starThresholds;
		public int levelNumber;

		[Serializable]
		public class GridData : ServerObjectBase
		{
			/// <summary>
			/// Each entry pairs a cell index with a type string.
			/// </summary>
			public int index;
			public string type;

			protected override void AddMappings ()
			{
				AddMapping("index", () => index);
				AddMapping("type", () => type);
			}
		}

		protected override void AddMappings ()
		{
			AddMapping("number_probabilities", () => numberProbabilities);
			AddMapping("shape_probabilities", () => shapeProbabilities);
			AddMapping("grid_data", () => gridData);
			AddMapping("grid_width", () => gridWidth);
			AddMapping("grid_height", () => gridHeight);
			AddMapping("star_play_requirement", () => starPlayRequirement);
			AddMapping("star_thresholds", () => starThresholds);
			AddMapping("level_number", () => levelNumber);
		}
	}
}
