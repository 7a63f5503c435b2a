using UnityEngine;

/// <summary>
/// A look of the board: its grid cell prefab and counter colours. Theme 1 is expert mode's.
/// </summary>
[System.Serializable]
public class Theme
{
	public bool isExpert;
	public GridPiece gridPrefab;
	public BubbleColours scoreBubbleColours;
}

/// <summary>
/// Counter bubble colours: totals 0-5, 6-10, 11-13, 14 and above, then the bomb.
/// </summary>
[System.Serializable]
public class BubbleColours
{
	public Color[] colours;
}
