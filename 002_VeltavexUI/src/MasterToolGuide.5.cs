namespace Veltavex.UI;

public static partial class MasterToolGuide
{
}
