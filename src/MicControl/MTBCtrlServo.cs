/*
 * A servo control that adds no behaviour of its own: it passes its device to MTBCtrlMove and
 * exposes that through IMTBServo.
 */
namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Summary description for MTBCtrlServo.
    /// </summary>
    public class MTBCtrlServo : MTBCtrlMove,
        ZENLELIO.MTB.Api.IMTBServo
    {
        #region Ctor & Init

        public MTBCtrlServo(MTBCtrlDevice device)
            : base(device)
        {

        }
		#endregion
	}
}
