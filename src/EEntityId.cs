/*
==============================================================================

	EEntityId

==============================================================================
*/
public enum EEntityId
{
	// Camera entities
	FREE_CAMERA =					0,
    /// <summary>
    /// CHASE_CAMERA_NEAR is 1 here but CHASE_NEAR is 0 in ECameraId, so casting between the two
    /// enums names a different camera.
    /// </summary>
    CHASE_CAMERA_NEAR = 			1,
    CHASE_CAMERA_NEAR2 =            2,
    CHASE_CAMERA_FAR = 			    3,
    CHASE_CAMERA_FAR2 =             4,
    FIRST_PERSON_CAMERA =		    5,
    FIRST_PERSON_CAMERA2 =		    6,
    INTRO_CAMERA =				    7,
    INTRO_CAMERA2 =                 8,

	// Car entities
	CAR1 =						    100,
	/// <summary>
	/// Groups start at multiples of 100, so 101 to 199 name nothing.
	/// </summary>
	DRIVER1 =					    200,

	// Particle emitter entities
	PARTICLE_EMITTER1 =			    300,
    PARTICLE_EMITTER2 =             400
};
