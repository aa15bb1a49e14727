/*
 * Contract for driving a browser page: running scripts, optionally awaiting a returned promise,
 * calling DevTools methods with JSON parameters, and sending key presses.
 */
using System.Threading.Tasks;

namespace SolvaLio.Services
{
    public interface IBrowserAutomationService
    {
        Task<string> ExecuteScriptAsync(string script);
        Task<string> ExecuteScriptAwaitingPromiseAsync(string script);
        Task<string> ExecuteScriptAwaitingPromiseOnceAsync(string script);
        Task<string> CallDevToolsAsync(string method, string parametersJson);
        Task PressCtrlVAsync();
        Task PressEnterAsync();
    }
}
