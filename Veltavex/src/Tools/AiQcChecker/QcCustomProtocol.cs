using System.Text.Json;

namespace Veltavex.Tools.AiQcChecker
{
}
