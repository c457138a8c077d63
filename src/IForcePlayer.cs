namespace PlayerNM
{
    public class IForcePlayer : AxShockwaveFlashObjects.AxShockwaveFlash
    {
    }
}
