/*
 * Exception type for sim client failures, carrying only a message.
 */
namespace Acars.SimClient;

public class SimClientError(string message) : Exception(message);
