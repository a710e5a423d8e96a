using System.IO;
using System.Linq.Expressions;
using System.Net.NetworkInformation;
using System.Runtime.Serialization.Json;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Threading;

using Microsoft.VisualBasic;

using TuningLibrary.BL;
using TuningLibrary.BL.Base;
using TuningLibrary.BL.Conversion;
using TuningLibrary.BL.Conversion.VE;
using TuningLibrary.BL.Conversion.Ign;
using TuningLibrary.BL.Conversion.MapSensor;
using TuningLibrary.BL.Conversion.Injectors;
using TuningLibrary.BL.Conversion.LDARLookup;
using TuningLibrary.BL.DAL.Query;
using TuningLibrary.BL.Entities;
using TuningLibrary.BL.Entities.MapTuning;
using TuningLibrary.BL.Entities.MenuTuning;
using TuningLibrary.BL.Entities.ProductType;
using TuningLibrary.BL.Entities.ProductProgram;
using TuningLibrary.BL.Entities.Product;
using TuningLibrary.BL.Entities.ProgramFunction;
using TuningLibrary.BL.Entities.ProgramFunctionMap;
using TuningLibrary.BL.Entities.RAFSData;
using TuningLibrary.BL.Entities.TableType;
using TuningLibrary.BL.Entities.TablePageType;
using TuningLibrary.BL.Entities.HardwareReleaseType;
using TuningLibrary.BL.Entities.EECData;
using TuningLibrary.BL.VehicleDataSelection;
using TuningLibrary.BL.Utilities;

using System.Windows.Ink;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ComboBox = System.Windows.Controls.ComboBox;
using MessageBox = System.Windows.MessageBox;
using UserControl = System.Windows.Controls.UserControl;
using System.Windows.Forms;
using WpfAnimatedGif;
using Xceed.Wpf.Toolkit;
using TextBox = System.Windows.Controls.TextBox;
using ProgressBar = System.Windows.Controls.ProgressBar;
using Application = System.Windows.Application;
using Orientation = System.Windows.Controls.Orientation;
using Binding = System.Windows.Data.Binding;
using Control = System.Windows.Forms.Control;
using Button = System.Windows.Controls.Button;
using Image = System.Windows.Controls.Image;
using File = System.IO.File;

namespace DeviceManager.WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
    }

}
