/*
 * Holds per-account commerce state, the quiz income retry timer, the purchase refresh hint, the
 * values recorded by preview clicks and the revenue wallet; the other MainWindow parts read these
 * and reset them on every session change.
 */
using System.Windows.Threading;
using GridTycoonLegacy.Core;

namespace GridTycoonLegacyLauncher
{
    public partial class MainWindow
    {
        private LauncherCommerceState _commerce =
            LauncherCommerceState.Parse(null);
        private readonly DispatcherTimer _quizIncomeRetryTimer =
            new DispatcherTimer();
        private string _gamePurchaseRefreshMessage = "";
        private string _previewExternalUrl = "";
        private string _previewPrimaryAction = "";
        private readonly RevenueWalletState _revenueWallet =
            new RevenueWalletState();
    }
}
