namespace Brarovo.CashServer.PaymentSystem.jalneLio.Controllers
{
  using Brarovo.CashServer.PaymentSystem.jalneLio.View;
  using Brarovo.Front.Common.MVCFramework;

  /// <summary>
  /// Контроллер страницы доступа к API.
  /// </summary>
  public sealed class JalneLioPageController : PageViewController<JalneLioPageView>
  {
  }
}
