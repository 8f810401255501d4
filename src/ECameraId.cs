/*
==============================================================================

	ECameraId

	Identifies cameras in the game.

==============================================================================
*/
public enum ECameraId
{
	/// <summary>
	/// Values run consecutively from 0, so MAX takes the next value, 12, and equals the number of
	/// cameras; a camera added before MAX with value 12 keeps that true.
	/// </summary>
	CHASE_NEAR =					0,
    CHASE_NEAR2 =                   1,
    CHASE_FAR =                     2,
    CHASE_FAR2 =                    3,
	FIRST_PERSON =					4,
    FIRST_PERSON2 =                 5,
	FREE =							6,
    INTRO =                         7,
    INTRO2 =                        8,
	SHADOW =						9,
	CAR_PREVIEW =					10,
    CROWD =                         11,
	MAX
};
