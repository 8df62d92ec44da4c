using System.Collections.Generic;

namespace Best.Api.Contracts;

/// <summary>
/// Sent as one record so the current password travels with the new one; the two fields carry no
/// length or equality rule here.
/// </summary>
public sealed record ChangePasswordRequest(string CurrentPassword, string NewPassword);


/// <summary>
/// PrinterName is a non-nullable string; AskToPrintAfterSave decides whether saving prompts for
/// printing.
/// </summary>
public sealed record PrintSettingsDto(bool AskToPrintAfterSave, string PrinterName);

/// <summary>
/// Printer and Reason are plain strings even when Printed is false, so a failed print still reports
/// which printer was tried and why.
/// </summary>
public sealed record DirectPrintResultDto(bool Printed, string Printer, string Reason);


public sealed record FormatSettingsDto(
  string DatePattern,          // ex.: "dd/MM/yyyy"
  string CurrencySymbol        // ex.: "R$"
);

/// <summary>
/// Módulo (grupo) do menu lateral. Cada módulo contém uma ou mais páginas;
/// o sidebar renderiza módulos de 1 página como item direto e módulos
/// de N páginas como item expansível (pais/filhos).
/// </summary>
public sealed record MenuModuleDto(
  string Key,
  string Caption,
  string Description,
  string Route,
  string Icon,
  IReadOnlyList<MenuPageDto> Pages
);

/// <summary>Uma página dentro de um módulo do menu.</summary>
public sealed record MenuPageDto(
  string Caption,
  string Description,
  string Route,
  string Icon,
  bool DividerBefore,
  // Agrupamento visual dentro do módulo: 1a Via, 2a Via, Auxiliar,
  // Etiqueta, Administração. O sidebar renderiza esses grupos como
  // sub-itens colapsáveis em vez de jogar tudo numa lista plana.
  string? Group = null
);
