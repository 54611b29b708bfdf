/*
 * Formats bytes as gibibytes with two decimals, using a comma for "de" and a dot otherwise, so
 * 1610612736 gives "1,50 GiB" for "de".
 */
using System.Globalization;

namespace TORBETEC.Core.Models;

public static class InferenceMemoryFormat{
 public static string Gibibytes(long bytes,string language){
  var nf=(NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
  nf.NumberDecimalSeparator=language=="de"?",":".";
  return (bytes/1_073_741_824d).ToString("0.00",nf)+" GiB";
 }
}
public sealed record InferenceDevice(string Id,string Name,bool IsGpu,bool SupportsBfloat16,long? TotalBytes,long? AvailableBytes);
