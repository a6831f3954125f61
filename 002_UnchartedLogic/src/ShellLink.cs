// SKELETON: replaced by the [launcher] helper.
namespace Uncharted.Logic;
public static class ShellLink
{
    public static void Create(string lnk, string target, string args, string workDir, string icon, int iconIndex) => throw new NotImplementedException();
}
