/*
==============================================================================

	ESceneId

    Identifies scenes in the game.

==============================================================================
*/
public enum ESceneId
{
	CAR_PREVIEW = 0,
    CROWD       = 1,
	MAIN		= 2,
	/// <summary>
	/// SCREEN is an alias with the same value as MAIN, not a separate scene.
	/// </summary>
	SCREEN		= MAIN,
	/// <summary>
	/// MAX comes after MAIN, so it is 3, the scene count.
	/// </summary>
	MAX
};
