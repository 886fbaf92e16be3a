/*
 * Contract for admissions keyed by type and object: request one with a period callback, query its
 * period, and stop it.
 */
using System;

namespace DataExchange.Interfaces
{
	public delegate TimeSpan GetAdmissionPeriodDelegate(string admissionType, object admissionObject);

	public interface IAdmissionManager
	{
		bool RequestAdmission(string admissionType, object admissionObject, GetAdmissionPeriodDelegate getAdmissionPeriod);
		TimeSpan GetAdmissionPeriod(string admissionType, object admissionObject);
		void StopAdmission(string admissionType, object admissionObject);
	}
}
