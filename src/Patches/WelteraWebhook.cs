namespace Patches;

using Discord;

public abstract partial class WelteraWebhook
{
    // A client's report: its text is posted to the webhook whose URL is the server's link setting.
    static void RPC_SendMessage(long sender, ZPackage pkg)
    {
        DiscordWebhook.Send(ZalleVan.ZalleVan.link, pkg.ReadString());
    }
}
