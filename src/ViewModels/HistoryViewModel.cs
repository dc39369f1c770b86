using Tordedex.Services;

namespace Tordedex.ViewModels;

public partial class HistoryViewModel
{
    public static string StatusColor(HistoryStatus status) => throw new NotImplementedException();
}
