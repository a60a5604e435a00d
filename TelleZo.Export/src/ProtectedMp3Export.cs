/*
 * Renders the mix to a temporary WAV file and encodes it to MP3 with the encoder for the current
 * platform. It then fingerprints the encoded audio, seals a payload tied to that fingerprint and
 * duration through the metadata service, and embeds the sealed bytes into a second MP3. That
 * result is checked three ways: the audio identity is unchanged, the embedded bytes read back
 * intact, and unsealing round-trips every field. Only then is it moved onto the destination. Every
 * intermediate file lives beside the destination under one random base name and is deleted in the
 * finally block.
 */
using TelleZo.Metadata;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TelleZo.Export;
public sealed class ProtectedMp3Export(IPremierMetadataService metadata) {
    public async Task ExportAsync(string destination, IReadOnlyList<string> originalSources, Func<string,CancellationToken,Task> renderWav, string encoder, IReadOnlyList<PremierExportLabel> labels, CancellationToken token=default, Action<string>? progress=null, int schemaVersion=1, IProgress<Mp3ExportProgress>? detailedProgress=null, Action<string,TimeSpan>? timing=null) {
        destination=Path.GetFullPath(destination);
        // Refuses a destination that is not an .mp3 or that resolves to any source path under a
        // case-insensitive comparison, so the export never overwrites an input.
        if(!destination.EndsWith(".mp3",StringComparison.OrdinalIgnoreCase) || originalSources.Any(p=>Path.GetFullPath(p).Equals(destination,StringComparison.OrdinalIgnoreCase)) || (OperatingSystem.IsMacOS() && MacExportPath.TargetsSource(destination,originalSources))) throw new InvalidOperationException("Escolha um novo arquivo MP3 de destino; as músicas originais são preservadas.");
        var folder=Path.GetDirectoryName(destination)!;
        Directory.CreateDirectory(folder);
        var basePath=Path.Combine(folder,".premier-export-"+Guid.NewGuid().ToString("N"));
        // CreateNew fails if the name already exists or the folder cannot be written, so the
        // export stops before the costly render; DeleteOnClose removes the probe once it is
        // disposed.
        using(new FileStream(basePath+".probe",FileMode.CreateNew,FileAccess.Write,FileShare.None,1,FileOptions.DeleteOnClose))
        {}
        var wav=basePath+".wav"; var encoded=basePath+".mp3"; var final=basePath+".sealed.mp3"; var stageWatch=new Stopwatch();
        try {
            token.ThrowIfCancellationRequested();
            detailedProgress?.Report(new(0, "Export.Rendering"));
            progress?.Invoke("Exportando MP3...");
            stageWatch.Restart(); await renderWav(wav,token); stageWatch.Stop(); timing?.Invoke("render", stageWatch.Elapsed);
            token.ThrowIfCancellationRequested();
            detailedProgress?.Report(new(80, "Export.Encoding"));
            // Maps encoder fractions 0..1 onto percentages 80..95; for example, 0.5 gives
            // 80+(int)7.5 = 87.
            Action<double> encodingProgress=fraction=>detailedProgress?.Report(new(80+(int)(fraction*15), "Export.Encoding"));
            stageWatch.Restart();
            if(OperatingSystem.IsMacOS()) {
                await MacMp3Encoder.EncodeAsync(encoder,wav,encoded,token,encodingProgress);
            } else {
                await WindowsMp3Encoder.EncodeAsync(encoder,wav,encoded,token,encodingProgress);
            }
            stageWatch.Stop(); timing?.Invoke("mp3_encode_and_encoder_validation", stageWatch.Elapsed);
            token.ThrowIfCancellationRequested();
            stageWatch.Restart();
            var identity=Mp3PrivateMetadata.Identify(encoded);
            stageWatch.Stop(); timing?.Invoke("mp3_identity", stageWatch.Elapsed);
            // Ties the payload to this encoded audio through its fingerprint and duration, with a
            // fresh export id used later to match the service's reply.
            var payload=new PremierPayload(schemaVersion,Guid.NewGuid(),identity.Fingerprint,identity.Duration,labels);
            payload.Validate();
            progress?.Invoke("Protegendo dados Premier...");
            detailedProgress?.Report(new(96, "Export.Protecting"));
            stageWatch.Restart();
            var sealedMetadata=await metadata.SealAsync(payload,token);
            stageWatch.Stop(); timing?.Invoke("metadata_seal", stageWatch.Elapsed);
            token.ThrowIfCancellationRequested();
            // Rejects a sealed envelope whose export id differs from the one just requested.
            if(SealedEnvelope.Parse(sealedMetadata).ExportId!=payload.ExportId) throw new InvalidDataException("Backend returned a different export.");
            stageWatch.Restart();
            Mp3PrivateMetadata.Embed(encoded,final,sealedMetadata);
            // Embedding must leave the audio identity unchanged, and extraction must return
            // exactly the sealed bytes.
            if(Mp3PrivateMetadata.Identify(final)!=identity || !Mp3PrivateMetadata.Extract(final).SequenceEqual(sealedMetadata)) throw new InvalidDataException("Export verification failed.");
            stageWatch.Stop(); timing?.Invoke("metadata_embed_and_validate", stageWatch.Elapsed);
            detailedProgress?.Report(new(99, "Export.Verifying"));
            stageWatch.Restart();
            var reopened=await metadata.UnsealAsync(sealedMetadata,identity.Fingerprint,identity.Duration,token);
            reopened.Validate();
            // Unsealing against the same fingerprint and duration must reproduce the export id,
            // the audio identity and the labels in order.
            if(reopened.ExportId!=payload.ExportId || reopened.AudioFingerprint!=identity.Fingerprint || reopened.AudioDuration!=identity.Duration || !reopened.Labels.SequenceEqual(labels)) throw new InvalidDataException("Protected metadata did not roundtrip.");
            stageWatch.Stop(); timing?.Invoke("metadata_authenticate", stageWatch.Elapsed);
            token.ThrowIfCancellationRequested(); stageWatch.Restart();
            // The final file sits in the destination folder, so it replaces or moves within one
            // directory; File.Replace keeps the old destination as a .bak file.
            if(File.Exists(destination)) File.Replace(final,destination,destination+".bak"); else File.Move(final,destination);
            stageWatch.Stop(); timing?.Invoke("publish_file", stageWatch.Elapsed);
            progress?.Invoke("Concluído.");
            detailedProgress?.Report(new(100, "Export.Completed"));
        } finally {
            // Runs on success, failure and cancellation; after a successful publish the final file
            // no longer exists, so only the WAV and the encoded MP3 remain to delete.
            foreach(var file in new[]{wav,encoded,final}) if(File.Exists(file)) File.Delete(file);
        }
    }
}
