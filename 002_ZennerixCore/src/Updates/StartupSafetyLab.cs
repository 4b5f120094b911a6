namespace Zennerix.Core.Updates;
public static class StartupSafetyLab
{
    public sealed record Decision(bool Allowed,string State);
    public static Decision Check(string root)
    {
        // Any exception blocks startup; errors never allow it.
        try{return new UpdateCoordinatorLab(root).CheckStartup();}
        catch(Exception){return new(false,"Blocked");}
    }
}
