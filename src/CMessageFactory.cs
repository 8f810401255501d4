/*
 * Maps message codes to message objects: three codes get dedicated types built without the
 * delivery flags, and any other code becomes a plain CMessage carrying them.
 */
using Framework.Online;

public class CMessageFactory : IMessageFactory
{
	public CMessage CreateMessage(int code, bool reliable, 
					  bool inOrder, bool dispatchToSender) 
	{ 
		switch (code)
		{
			case (int)EMessage.RACE_SETUP:            return new CRaceSetupMessage();
			case (int)EMessage.CAR_SETUP:             return new CCarSetupMessage();
			case (int)EMessage.CAR_POSITION:          return new CCarPositionMessage();
			default:                                  return new CMessage(code, reliable, inOrder, dispatchToSender);
		}
	}
}
