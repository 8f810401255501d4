/*
==============================================================================

    EMessage

==============================================================================
*/
public enum EMessage
{
    /// <summary>
    /// The numbers travel over the network, so every peer must keep the same value for each
    /// message.
    /// </summary>
    RACE_SETUP = 0,
    CAR_SETUP = 1,
    START_RACE = 2, // puts the game into CMode_GAME after countdown
    READY_TO_RACE = 3, // When the sender had player and car copies set up.
    BEGIN_COUNTDOWN = 4, // player/person has (re)started the race. 
    RESTART_RACE = 5, // sender restarts the race
    QUIT_RACE=6, // sender exits the race
    PLAYER_LEFT_RACE = 7, // a remote peer's player has exited the race
    CAR_POSITION = 8, // a remote peer sending its player's race position
}
