namespace VALMEBEX.Player.AudioExtractor.Youtube.Parser
{
    public abstract class AbstractInfo
    {
    }
}
