using Framework.Online;

public class CMessageFactory : IMessageFactory
{
	/// <summary>
	/// Gives the three game message codes their own message classes. Any other code gets a plain
	/// CMessage with the delivery flags passed in; the typed messages are built without those
	/// flags.
	/// </summary>
	public CMessage CreateMessage(int code, bool reliable, 
					  bool inOrder, bool dispatchToSender) 
	{ 
		switch (code)
		{
			case (int)CMain.EMsgType.SET_RACE:        return new CRaceSetupMessage();
			case (int)CMain.EMsgType.SET_CAR:         return new CCarSetupMessage();
			case (int)CMain.EMsgType.UPDATE_POS:      return new CCarPositionMessage();
			default:                                  return new CMessage(code, reliable, inOrder, dispatchToSender);
		}
	}
}
