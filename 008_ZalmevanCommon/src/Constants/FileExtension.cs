/*
 * Export formats numbered implicitly from HTML 0. XLSXRAW aliases RAW (5) and PDFV2 aliases
 * AdvancePDF (6), so excel continues at 7.
 */
using Zalmevan.Common.Extensions;

namespace Zalmevan.Common.Constants
{
	public enum FileExtension
	{
		HTML,
		PDF,
		CSV,
		XLS,
		XLSX,
		RAW,

		AdvancePDF,
		XLSXRAW = RAW, PDFV2 = AdvancePDF,
		excel,
		xlsx,
		Empty,
	}
}
