/*
 * Downloads a catalogue image into a cache folder with resume, bounded retries and SHA-256
 * verification, reporting progress stages as it goes. Bytes are written to a .partial file next to
 * the final cache path and moved into place only after size and hash match the catalogue.
 * DownloadAsync makes up to three calls to DownloadOnceAsync and retries only HTTP, timeout and
 * interrupted-transfer errors. ImageOperationException is an IOException outside that set, so it
 * ends the loop at once.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace TorriVel.Imager.Core;

/// <summary>
/// Progress snapshot: Stage is download, retrying or checksum, and Attempt is set only on retry
/// reports.
/// </summary>
public sealed class TransferProgress {
    public string Stage { get; set; } = "download";
    public long Completed { get; set; }
    public long Total { get; set; }
    public int Attempt { get; set; }
}

public static class ImageDownload {
    /// <summary>
    /// Accepts an existing cache file on size alone; the hash is checked only when a download runs.
    /// Access errors mean there is no candidate.
    /// </summary>
    public static string? CachedCandidate(string directory, ImageVariant image) { var path=CachePath(directory,image); try { return File.Exists(path)&&new FileInfo(path).Length==image.CompressedSize?path:null; } catch(IOException) { return null; } catch(UnauthorizedAccessException) { return null; } }
    public static string CachePath(string directory, ImageVariant image) {
        JsonData.ValidateImage(image);
        // Without a FileName, the name is Id plus .bin plus the compression suffix: Id img with
        // Compression xz gives img.bin.xz, and Compression none gives img.bin.
        var name=string.IsNullOrEmpty(image.FileName)?image.Id+".bin"+(image.Compression=="none"?"":"."+image.Compression):image.FileName;
        // Prefixing the first 16 hex digits of the lowercased hash keeps different images that
        // share a name apart.
        return Path.Combine(directory,image.Sha256.ToLowerInvariant().Substring(0,16)+"-"+name);
    }
    /// <summary>
    /// A missing file throws FileNotFoundException, which is an IOException, so the result is 0; a
    /// size of 0 or a size above CompressedSize also gives 0.
    /// </summary>
    public static long PartialBytes(string directory, ImageVariant image) { var path=CachePath(directory,image)+".partial"; try { var bytes=new FileInfo(path).Length; return bytes>0&&bytes<=image.CompressedSize?bytes:0; } catch(IOException) { return 0; } catch(UnauthorizedAccessException) { return 0; } }
    public static async Task<string> HashAsync(string path, CancellationToken cancellation) {
        // Reads in 1 MiB chunks with async I/O and feeds each chunk into the hash incrementally,
        // so a large image is never held in memory whole.
        using var hash=SHA256.Create(); using var file=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,1024*1024,true); var buffer=new byte[1024*1024]; int count;
        while((count=await file.ReadAsync(buffer,0,buffer.Length,cancellation).ConfigureAwait(false))>0) hash.TransformBlock(buffer,0,count,buffer,0);
        // Produces lowercase hex without separators, matching the lowercased catalogue Sha256 it
        // is compared with.
        hash.TransformFinalBlock([],0,0); return BitConverter.ToString(hash.Hash!).Replace("-","").ToLowerInvariant();
    }
    public static async Task<string> DownloadAsync(ImageVariant image,string directory,SecureHttp http,IProgress<TransferProgress> progress,CancellationToken cancellation,Func<TimeSpan,CancellationToken,Task>? retryDelay=null) {
        // attempt runs 0, 1 and 2; the filter stops retrying after attempt 2, so there are at most
        // three tries.
        for(var attempt=0;;attempt++) {
            cancellation.ThrowIfCancellationRequested();
            try { return await DownloadOnceAsync(image,directory,http,progress,cancellation).ConfigureAwait(false); }
            catch(Exception error)when(!cancellation.IsCancellationRequested && attempt<2&&IsTransient(error)) {
                // Attempt holds the number of the coming try, 2 or 3, and Completed holds the
                // resumable bytes already on disk.
                progress.Report(new TransferProgress{Stage="retrying",Completed=PartialBytes(directory,image),Total=image.CompressedSize,Attempt=attempt+2});
                // Server-driven retries carry their own delay; other transient errors wait 1 s
                // after the first try and 2 s after the second.
                var delay=error is RetryableDownloadException retryable?retryable.Delay:TimeSpan.FromSeconds(attempt+1);
                // retryDelay lets callers replace Task.Delay; the token still cancels the wait.
                await (retryDelay ?? Task.Delay)(delay,cancellation).ConfigureAwait(false);
            }
        }
    }
    private static bool IsTransient(Exception error)=>error is HttpRequestException || error is TimeoutException || error is RetryableDownloadException;
    /// <summary>
    /// Derives from HttpRequestException, so IsTransient accepts it through either test; Delay
    /// defaults to 2 s.
    /// </summary>
    private sealed class RetryableDownloadException(string message, TimeSpan? delay=null) : HttpRequestException(message) { internal TimeSpan Delay { get; } = delay ?? TimeSpan.FromSeconds(2); }
    private static async Task<string> DownloadOnceAsync(ImageVariant image,string directory,SecureHttp http,IProgress<TransferProgress> progress,CancellationToken cancellation) {
        var final=CachePath(directory,image);
        // The folder-chain link check runs only on Windows; the per-file link check below runs on
        // every platform.
        if(Environment.OSVersion.Platform==PlatformID.Win32NT)ImageCache.ValidateDirectory(directory);
        Directory.CreateDirectory(directory);
        foreach(var path in new[]{final,final+".partial"}) if(File.Exists(path) && (File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0) throw new IOException("Linked image files are not supported.");
        // An existing final file is returned only if its size and hash match; otherwise it is
        // deleted and the partial path takes over.
        if(File.Exists(final)) {
            cancellation.ThrowIfCancellationRequested();
            progress.Report(new TransferProgress{Stage="checksum",Total=image.CompressedSize});
            if(new FileInfo(final).Length==image.CompressedSize&&await HashAsync(final,cancellation).ConfigureAwait(false)==image.Sha256.ToLowerInvariant()) { cancellation.ThrowIfCancellationRequested(); return final; }
            cancellation.ThrowIfCancellationRequested(); File.Delete(final);
        }
        var partial=final+".partial"; long completed=File.Exists(partial)?new FileInfo(partial).Length:0;
        // A partial larger than the catalogue size cannot be resumed, so it is discarded.
        if(completed>image.CompressedSize){File.Delete(partial);completed=0;}
        // If the partial already holds every byte, no request is made and control goes straight to
        // verification.
        if(completed<image.CompressedSize) {
            // Free space is checked only on Windows, against the bytes still missing: a 4 GB image
            // with 1 GB on disk needs 3 GB free.
            if(Environment.OSVersion.Platform==PlatformID.Win32NT&&new DriveInfo(Path.GetPathRoot(directory)!).AvailableFreeSpace<image.CompressedSize-completed) throw new ImageOperationException("storage_full","Not enough free storage space for this image.");
            // A null offset requests the whole file; otherwise the request resumes at the
            // partial's length.
            using var response=await http.GetAsync(image.DownloadUrl,completed==0?null:completed,cancellation).ConfigureAwait(false);
            var status=(int)response.StatusCode;
            if(new[]{408,429,500,502,503,504}.Contains(status)) {
                var retry=response.Headers.RetryAfter;
                // Retry-After as a delta wins, then a date minus now, else 2 s; a past date gives
                // a negative span, which is clamped to zero below.
                var delay=retry?.Delta ?? (retry?.Date is DateTimeOffset retryAt?retryAt-DateTimeOffset.UtcNow:TimeSpan.FromSeconds(2));
                // Waits over 30 s become a non-retryable error instead of stalling the retry loop.
                if(delay>TimeSpan.FromSeconds(30))throw new ImageOperationException("download_http","Server requested a longer retry delay: HTTP "+status);
                throw new RetryableDownloadException("Temporary image server error: HTTP "+status,delay<TimeSpan.Zero?TimeSpan.Zero:delay);
            }
            // A 200 means the server sent the whole body, so completed resets and FileMode.Create
            // below rewrites the partial from zero.
            if(response.StatusCode==HttpStatusCode.OK) completed=0;
            else if(response.StatusCode==HttpStatusCode.PartialContent&&completed>0) {
                var range=response.Content.Headers.ContentRange;
                // The range must cover exactly the rest of the file: with 100 bytes in total and
                // 60 on disk it must read bytes 60-99/100. Any other range discards the partial,
                // and the plain IOException is not retried.
                if(range==null||range.Unit!="bytes"||range.From!=completed||range.To!=image.CompressedSize-1||range.Length!=image.CompressedSize)
                {File.Delete(partial);throw new IOException("The server returned an invalid download range. Try again.");}
            }
            else { if(response.StatusCode==HttpStatusCode.RequestedRangeNotSatisfiable&&File.Exists(partial))File.Delete(partial); throw new ImageOperationException("download_http","Download failed: HTTP "+status+". Try again."); }
            // When present, Content-Length must equal the bytes still missing.
            if(response.Content.Headers.ContentLength.HasValue&&response.Content.Headers.ContentLength.Value!=image.CompressedSize-completed) throw new ImageOperationException("download_size_mismatch","The download size differs from the signed catalogue.");
            // Checked again because a 200 reply may have reset completed to zero, which raises the
            // space needed.
            if(Environment.OSVersion.Platform==PlatformID.Win32NT&&new DriveInfo(Path.GetPathRoot(directory)!).AvailableFreeSpace<image.CompressedSize-completed) throw new ImageOperationException("storage_full","Not enough free storage space for the restarted download.");
            using var network=await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using var local=new FileStream(partial,completed==0?FileMode.Create:FileMode.Append,FileAccess.Write,FileShare.None,1024*1024,true);
            var buffer=new byte[1024*1024]; int count;
            // Each chunk is checked against the remaining allowance before it is written, so the
            // partial cannot exceed the catalogue size: with 40 bytes left, a 50-byte chunk throws
            // without writing.
            while((count=await ReadNetworkAsync(network,buffer,cancellation).ConfigureAwait(false))>0){if(count>image.CompressedSize-completed)throw new ImageOperationException("download_size_mismatch","The image exceeded the signed catalogue size.");await local.WriteAsync(buffer,0,count,cancellation).ConfigureAwait(false);completed+=count;progress.Report(new TransferProgress{Completed=completed,Total=image.CompressedSize});}
        }
        // A stream that ended early leaves a short partial; throwing the retryable type lets
        // DownloadAsync resume from it.
        if(new FileInfo(partial).Length!=image.CompressedSize)throw new RetryableDownloadException("The download is incomplete. Try again to resume.");
        progress.Report(new TransferProgress { Stage="checksum", Total=image.CompressedSize });
        // On a hash mismatch the partial is deleted, because resuming from its bytes would reuse
        // the same data.
        if(await HashAsync(partial,cancellation).ConfigureAwait(false)!=image.Sha256.ToLowerInvariant()){File.Delete(partial);throw new ImageOperationException("source_hash_mismatch","SHA-256 verification failed. Download the image again.");}
        cancellation.ThrowIfCancellationRequested();
        // Because the rename comes after verification, a final file produced here has passed both
        // the size check and the hash check.
        File.Move(partial,final);
        return final;
    }

    private static async Task<int> ReadNetworkAsync(Stream stream,byte[] buffer,CancellationToken cancellation) {
        // Read I/O errors not caused by cancellation are rethrown as retryable with the default 2
        // s delay.
        try { return await SecureHttp.ReadAsync(stream,buffer,cancellation).ConfigureAwait(false); }
        catch(IOException error)when(!cancellation.IsCancellationRequested) { throw new RetryableDownloadException("The image transfer was interrupted: " + error.Message); }
    }
}
