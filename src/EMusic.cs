/*
==============================================================================

	EMusic

==============================================================================
*/
public enum EMusic
{
	/// <summary>
	/// Explicit values 0 and 1; other integers name no member.
	/// </summary>
	MENU		= 0,
	RACE		= 1
};
