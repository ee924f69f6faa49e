/// <summary>
/// The backdrop colour LiveViewForm measures on each frame: its base red, green and blue, and the
/// local averages of a 20x20 grid over the frame.
/// </summary>
public class SystemInfo
{
    public double baseRed;
    public double baseGreen;
    public double baseBlue;
    public double[] iBaseRedArray;
    public double[] iBaseGreenArray;
    public double[] iBaseBlueArray;
    public int[] iBaseArrayCount;
}
