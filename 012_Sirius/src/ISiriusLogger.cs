/*
 * Logging sink the update client sends request details and errors to.
 */
using System;
using System.Net;

namespace Sirius
{
	public interface ISiriusLogger
	{
		void LogInfo(string message);
		void LogError(string message, HttpStatusCode? statusCode, Exception exception);
	}
}
