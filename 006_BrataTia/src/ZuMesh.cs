using Newtonsoft.Json;
using System.Windows.Media.Animation;

namespace BrataTia
{
}
