// Stand-in DUP: the description of the demo package, which installs nothing.
public static class Package
{
    public const string Json = "{}";
}
