using System.Net.WebSockets;
using System.Text.Json;

namespace TradingOverlay.Market;
