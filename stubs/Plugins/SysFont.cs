// Stand-in for the SysFont plugin's text alignment (system-font text rendered natively on a device).
public static class SysFont
{
    public enum Alignment { Left, Center }
}
