/*
 * Parses a JSON training-step recording and checks it field by field. It returns a standalone copy
 * of the root element, or throws InvalidDataException on the first rule it breaks. The steps run
 * in order: a size check, a depth-limited parse, rejection of repeated property names, and then
 * nested checks on the header, source, optimizer, tokens and weights. Small helpers apply common
 * rules for arrays, strings, finite numbers and probabilities, and they all fail through Require.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace TORBETEC.Core.Trace;
public static class TrainingReplayFile {
 /// <summary>
 /// MaxBytes is 2 MiB, counted in UTF-8 bytes.
 /// </summary>
 public const string Format = "mef-training-step"; public const int MaxBytes = 2 * 1024 * 1024;
 public static bool IsTraining(JsonElement value) => value.ValueKind == JsonValueKind.Object && value.TryGetProperty("format", out var f) && f.ValueKind == JsonValueKind.String && f.GetString() == Format;
 /// <summary>
 /// GetProperty throws if recording_id is missing, and a JSON null yields an empty string.
 /// </summary>
 public static string Id(JsonElement value) => value.GetProperty("recording_id").GetString() ?? "";
 public static JsonElement Parse(string text) {
  // The byte-order mark is stripped before the size is counted. The document is released at the
  // end of the method, which is why the result is cloned. Repeated names are rejected before any
  // lookup because JsonDocument itself accepts them.
  text = text.TrimStart('\uFEFF'); Require(System.Text.Encoding.UTF8.GetByteCount(text) <= MaxBytes); using var doc=JsonDocument.Parse(text,new JsonDocumentOptions{MaxDepth=32}); var r=doc.RootElement; UniqueProperties(r);
  // A missing property or a value of the wrong JSON kind throws the library's own exception, not
  // InvalidDataException. The step limit 9007199254740991 is 2^53−1, the largest integer a double
  // holds exactly.
  Require(IsTraining(r)&&r.GetProperty("version").GetInt32()==1&&r.GetProperty("kind").GetString()=="training-step"); String(r,"recording_id",128); String(r,"status",256); var st=r.GetProperty("status").GetString(); Require(st=="complete"||st=="skipped"); var step=r.GetProperty("step").GetInt64(); Require(step>=0&&step<=9007199254740991);
  var mb=r.GetProperty("microbatches").GetInt32(); Require(mb>=1&&mb<=256); var weight=r.GetProperty("loss_weight").GetInt32(); Require(weight>=1&&weight<=1048576); Require(Finite(r.GetProperty("batch_loss"))>=0);
  var src=r.GetProperty("source"); foreach(var k in new[]{"capture","run_id","attempt_id","model","checkpoint","tokenizer","dataset","split","device","dtype","objective","rng_context","dropout_context"}) String(src,k);
  var cap=src.GetProperty("capture").GetString(); Require(cap=="training_forward"||cap=="arithmetic_fixture"); Require(src.GetProperty("split").GetString()=="train"); Require(src.GetProperty("objective").GetString()=="next-token-cross-entropy");
  // Only training_forward captures require checkpoint, tokenizer and dataset to be exactly 64
  // lowercase hex characters.
  if(src.GetProperty("capture").GetString()=="training_forward") foreach(var k in new[]{"checkpoint","tokenizer","dataset"}){var id=src.GetProperty(k).GetString();Require(id!=null&&id.Length==64&&id.All(c=>c is >='a' and <='f' or >='0' and <='9'));}
  // The update must be "applied" exactly when status is "complete", and "skipped" goes only with
  // "skipped".
  var opt=r.GetProperty("optimizer"); Require(opt.GetProperty("name").GetString()=="AdamW"); var update=opt.GetProperty("update").GetString(); Require(update=="applied"||update=="skipped"); Require((update=="applied")==(r.GetProperty("status").GetString()=="complete")); foreach(var k in new[]{"learning_rate","weight_decay","clip_threshold"}) Require(Finite(opt.GetProperty(k))>=0); Require(Finite(opt.GetProperty("eps"))>0);
  var betas=Array(opt,"betas",2,2); foreach(var b in betas.EnumerateArray()){var v=Finite(b);Require(v>0&&v<1);} Require(opt.GetProperty("gradient_scope").GetString()=="weighted_batch_mean"&&opt.GetProperty("gradient_stage").GetString()=="normalized_unscaled");
  // Allows 1 to 64 tokens with distinct positions from 0 to 4095, and each token needs 1 to 32
  // candidates.
  var tokens=Array(r,"tokens",1,64); var positions=new HashSet<int>(); foreach(var t in tokens.EnumerateArray()){var p=t.GetProperty("position").GetInt32();Require(p>=0&&p<=4095&&positions.Add(p));foreach(var id in new[]{"input_id","target_id"}){var v=t.GetProperty(id).GetInt32();Require(v>=0&&v<=1000000);}String(t,"input_text",512);String(t,"target_text",512);Probability(t.GetProperty("target_probability"));Probability(t.GetProperty("rest_probability"));Require(Finite(t.GetProperty("loss"))>=0);var cs=Array(t,"candidates",1,32);foreach(var c in cs.EnumerateArray()){var id=c.GetProperty("token_id").GetInt32();Require(id>=0&&id<=1000000);String(c,"text",512);Probability(c.GetProperty("probability"));}}
  // Component ids and row token ids must be unique. Every per-row vector must have exactly one
  // entry per component, so components [3,7] need two-entry vectors. The four moment and variance
  // arrays may be absent, and null entries are allowed everywhere except in before and after.
  var weights=r.GetProperty("weights");String(weights,"parameter",256);var aliases=Array(weights,"aliases",0,8);foreach(var a in aliases.EnumerateArray()){var s=a.GetString();Require(s!=null&&s.Length>0&&s.Length<=256);}var components=Array(weights,"components",1,8);var ids=new HashSet<int>();foreach(var c in components.EnumerateArray()){var v=c.GetInt32();Require(v>=0&&v<=65535&&ids.Add(c.GetInt32()));}var rowTokenIds=new HashSet<int>();var rows=Array(weights,"rows",1,16);foreach(var row in rows.EnumerateArray()){Require(row.GetProperty("token_id").GetInt32() is >=0 and <=1000000 && rowTokenIds.Add(row.GetProperty("token_id").GetInt32()));String(row,"text",512);foreach(var name in new[]{"before","after","gradient_before_clip","gradient_after_clip","moment_before","moment_after","variance_before","variance_after"}){if(!row.TryGetProperty(name,out _)&&name is "moment_before" or "moment_after" or "variance_before" or "variance_after")continue;var valuesArray=Array(row,name,components.GetArrayLength(),components.GetArrayLength());foreach(var value in valuesArray.EnumerateArray()){if(value.ValueKind!=JsonValueKind.Null||name is "before" or "after")Finite(value);}}}
  return doc.RootElement.Clone();}
 /// <summary>
 /// Both length bounds are inclusive.
 /// </summary>
 static JsonElement Array(JsonElement parent,string key,int min,int max){var value=parent.GetProperty(key);Require(value.ValueKind==JsonValueKind.Array&&value.GetArrayLength()>=min&&value.GetArrayLength()<=max);return value;}
 /// <summary>
 /// Length is counted in UTF-16 chars, must be at least 1, and defaults to at most 256.
 /// </summary>
 static void String(JsonElement parent,string key,int max=256){var value=parent.GetProperty(key).GetString();Require(value!=null&&value.Length>0&&value.Length<=max);}
 /// <summary>
 /// Rejects NaN and infinities and returns the value so callers can add range checks.
 /// </summary>
 static double Finite(JsonElement number){Require(number.TryGetDouble(out var value)&&double.IsFinite(value));return value;}
 static void Probability(JsonElement number){var value=Finite(number);Require(value>=0&&value<=1);}
 /// <summary>
 /// Every rule failure produces the same message, so the message does not say which field failed.
 /// </summary>
 static void Require(bool condition){if(!condition)throw new InvalidDataException("TRAINING_REPLAY_FORMAT");}
 /// <summary>
 /// Names are compared ordinally, so keys that differ only in case count as distinct. The walk
 /// recurses through arrays as well, and its depth is bounded by the parser's MaxDepth of 32.
 /// </summary>
 static void UniqueProperties(JsonElement value){if(value.ValueKind==JsonValueKind.Object){var names=new HashSet<string>(StringComparer.Ordinal);foreach(var p in value.EnumerateObject()){Require(names.Add(p.Name));UniqueProperties(p.Value);}}else if(value.ValueKind==JsonValueKind.Array)foreach(var item in value.EnumerateArray())UniqueProperties(item);}}
