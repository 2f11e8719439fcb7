using System.Windows;

namespace Lorvivo.Validation.Kit {
    
    /// <summary>
    /// App
    /// </summary>
    public partial class App : Application {
    }
}
