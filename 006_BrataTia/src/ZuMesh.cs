using ZuErrorLogger;
using BrataTia.ComputationalGeometry;
using BrataTia.MachineLearning;
using Newtonsoft.Json;
using System.Windows.Media.Animation;

namespace BrataTia
{
}
