/*
 * Declares a transport that turns a Google request into a Google response.
 */
namespace FenroVik {
    internal interface IGoogleTransport { GoogleResponse Send(GoogleRequest request); }
}
