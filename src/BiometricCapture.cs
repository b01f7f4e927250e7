/*
 * Holds one extracted fingerprint feature set together with its base64 PNG preview image.
 */
using DPUruNet;

sealed record BiometricCapture(Fmd Fmd, string PreviewPngBase64);
