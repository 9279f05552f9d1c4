/*
 * Shared enums for finding severity and level, overall scan verdicts, signature check results and
 * how far each scanner got.
 */
namespace CalraRex.Scanner.Core.Model;

public enum Severity { Info, Low, Medium, High, Critical }
public enum FindingLevel { Informativo, Sospechoso, Fuerte, Evidencia }
public enum ScanStatus { Limpio, InformacionInsuficiente, IndicadorSospechoso, IndicadorFuerte, EvidenciaModificacion }
public enum SignatureState { NotChecked, Valid, Unsigned, Invalid, Untrusted, Error }
public enum ScannerState { Ok, Partial, Failed, Skipped }
