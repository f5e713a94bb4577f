/*
 * Lets one side offer local files to a peer over a Wire, and lets the peer pull single files on
 * demand. The offerer sends a fileOffer that describes the files. The receiver raises
 * OfferReceived and later calls Fetch with an entry index, which sends a pullRequest under a
 * random transfer id. The offerer then streams pullChunk packets and a pullEnd carrying a SHA-256
 * digest. Handle on the receiver writes the chunks to a .partial file and completes Fetch only if
 * the digest and length match, and either side answers failures with pullError.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SyriVan.Compatibility;

namespace SyriVan.Shared;
public sealed class DeferredFilePath(Func<Task<string>> fetch)
{
 private Func<Task<string>>? fetcher=fetch;readonly object gate=new();Task<string>? pending;
 /// <summary>
 /// While a fetch is running or has succeeded, every caller gets the same task. After a faulted or
 /// canceled attempt, the next Get starts a new Task.Run, so a failure is retried instead of
 /// cached.
 /// </summary>
 public Task<string> Get(){lock(gate)return pending is {IsFaulted:false,IsCanceled:false}current?current:pending=Task.Run(fetcher!);}
 /// <summary>
 /// The continuation runs only for a faulted fetch and reads its Exception, so the failure counts
 /// as observed.
 /// </summary>
 public void Prefetch()=>Get().ContinueWith(t=>_=t.Exception,CancellationToken.None,TaskContinuationOptions.NotOnRanToCompletion|TaskContinuationOptions.NotOnCanceled|TaskContinuationOptions.ExecuteSynchronously,TaskScheduler.Default);
}
public sealed class DeferredFiles:IDisposable
{
 /// <summary>
 /// offers and offerOrder keep the most recent offers for serving pulls. downloads maps a transfer
 /// id to its receiving state. sendGate and fetchGate each allow two transfers at once.
 /// sendRequests counts pull requests that have not finished.
 /// </summary>
 public event Action<FileOffer>? OfferReceived;public event Action<string>? TextReceived;readonly Wire wire;readonly string cache;readonly Action<TransferProgress> progress;readonly CancellationTokenSource stop;readonly ConcurrentDictionary<string,Source>offers=new();readonly ConcurrentQueue<string>offerOrder=new();readonly ConcurrentDictionary<string,Download>downloads=new();readonly ConcurrentDictionary<string,(long Size,string Name)>sent=new();readonly SemaphoreSlim sendGate=new(2,2);readonly SemaphoreSlim fetchGate=new(2,2);int sendRequests,disposed;
 /// <summary>
 /// stop fires on the caller's token or when the wire closes. Cache subdirectories unwritten for
 /// seven days are deleted, skipping any that fail, and this instance then uses a fresh GUID-named
 /// subdirectory.
 /// </summary>
 public DeferredFiles(Wire wire,string cache,Action<TransferProgress>progress,CancellationToken ct){this.wire=wire;this.progress=progress;stop=CancellationTokenSource.CreateLinkedTokenSource(ct,wire.ClosedToken);Directory.CreateDirectory(cache);foreach(string d in Directory.EnumerateDirectories(cache))try{if(Directory.GetLastWriteTimeUtc(d)<DateTime.UtcNow.AddDays(-7))Directory.Delete(d,true);}catch(IOException){}catch(UnauthorizedAccessException){}this.cache=Path.Combine(cache,Guid.NewGuid().ToString("N"));Directory.CreateDirectory(this.cache);}
 /// <summary>
 /// A ninth offer drops the oldest id, so later pulls against that offer fail as expired.
 /// </summary>
 public async Task OfferFiles(string[] paths){Source source=await Task.Run(()=>CreateOffer(paths),stop.Token);offers[source.Offer.Id]=source;offerOrder.Enqueue(source.Offer.Id);while(offerOrder.Count>8&&offerOrder.TryDequeue(out string? old))offers.TryRemove(old,out _);await wire.Send(new("fileOffer",Text:JsonSerializer.Serialize(source.Offer)),stop.Token);progress(new TransferProgress(true,0,source.Offer.Entries.Sum(x=>x.Size),"Selección lista; esperando Pegar en destino"));}
 /// <summary>
 /// Entries, paths and write times are kept in parallel lists, so an entry's index in the offer
 /// also indexes Paths and Modified. Directories get size zero and are recursed into with
 /// slash-joined names. A reparse point or a 10001st entry aborts the whole offer.
 /// </summary>
 Source CreateOffer(string[] paths){List<OfferedFile> entries=[];List<string> originals=[];List<DateTime> modified=[];foreach(string p in paths)Add(p,Path.GetFileName(Compatibility.Compat.TrimEndingDirectorySeparator(p)));FileOffer offer=new(Protocol.Secret(16),entries.ToArray());offer.Validate();return new Source(offer,originals.ToArray(),modified.ToArray());void Add(string path,string relative){stop.Token.ThrowIfCancellationRequested();if(entries.Count>=10000)throw new IOException("Máximo 10000 archivos/carpetas.");FileAttributes at=File.GetAttributes(path);if(at.HasFlag(FileAttributes.ReparsePoint))throw new IOException("Descarga primero los archivos de nube; no se admiten enlaces.");bool dir=at.HasFlag(FileAttributes.Directory);long size=dir?0:new FileInfo(path).Length;entries.Add(new(relative,size,dir));originals.Add(path);modified.Add(File.GetLastWriteTimeUtc(path));if(dir)foreach(string child in Directory.EnumerateFileSystemEntries(path))Add(child,relative+"/"+Path.GetFileName(child));}}
 public Task SendText(string text)=>wire.Send(new("clipboardText",Text:text),stop.Token);
 /// <summary>
 /// Only two fetches run at once; the rest wait here until a slot frees or stop fires.
 /// </summary>
 public async Task<string> Fetch(FileOffer offer,int index){await fetchGate.WaitAsync(stop.Token).ConfigureAwait(false);try{return await FetchCore(offer,index).ConfigureAwait(false);}finally{fetchGate.Release();}}
 /// <summary>
 /// The space check keeps 256 MiB spare: a 1 GiB file with 1.2 GiB free leaves about 0.2 GiB, so it
 /// is refused. The id is registered before pullRequest goes out, so no chunk arrives unmatched.
 /// The result comes from Done, which the pullEnd handler sets. The finally block deletes the
 /// partial file unless Done succeeded.
 /// </summary>
 async Task<string> FetchCore(FileOffer offer,int index){stop.Token.ThrowIfCancellationRequested();offer.Validate();if(index<0||index>=offer.Entries.Length||offer.Entries[index].Directory)throw new IOException("Archivo inválido.");OfferedFile entry=offer.Entries[index];long free=new DriveInfo(Path.GetPathRoot(Path.GetFullPath(cache))!).AvailableFreeSpace;if(entry.Size>free||free-entry.Size<256<<20)throw new IOException("Espacio insuficiente para pegar.");string id=Protocol.Secret(16);Download pending=new(Path.Combine(cache,id+".partial"),entry.Size,entry.Name);if(!downloads.TryAdd(id,pending))throw new IOException("ID de transferencia duplicado.");progress(new TransferProgress(false,0,entry.Size,"Descargando: "+entry.Name,false,false,true,id));try{await wire.Send(new("pullRequest",id,offer.Id,Code:index),stop.Token).ConfigureAwait(false);return await pending.Done.Task.WaitAsync(stop.Token).ConfigureAwait(false);}catch{progress(new TransferProgress(false,pending.Bytes,pending.Size,"Copia interrumpida: "+entry.Name,false,true,true,id));throw;}finally{downloads.TryRemove(id,out _);lock(pending){pending.File?.Dispose();pending.File=null;pending.Hash.Dispose();if(pending.Done.Task.Status!=TaskStatus.RanToCompletion)try{File.Delete(pending.Path);}catch(IOException){}}}}
 public async Task<bool> Handle(Packet packet){switch(packet.Type){
 case "fileOffer":try{FileOffer offer=JsonSerializer.Deserialize<FileOffer>(packet.Text!)!;offer.Validate();TransferProgress preparing=new(true,0,offer.Entries.Sum(x=>x.Size),"Preparando reparto…");progress(preparing);await UiDelivery.Deliver(OfferReceived,offer);break;}catch(Exception ex){progress(new TransferProgress(true,0,0,"Archivo rechazado: "+ex.Message,false,true));}break;
 // sendRequests is decremented here on refusal, or in SendFile's finally. With 24 requests
 // outstanding, the 25th is refused; past 128, 256 and 1024 the messages grow stronger.
 case "pullRequest":{long id=Interlocked.Increment(ref sendRequests);string? busy=id>1024?"El PC tiene demasiadas copias en cola; pulsa de nuevo en un momento.":id>256?"El PC está preparando varias copias; espera a que terminen.":id>128?"El PC está poniendo en cola varios archivos.":id>24?"El PC está ocupado con varias copias.":null;if(busy!=null){Interlocked.Decrement(ref sendRequests);progress(new TransferProgress(true,0,0,busy,false,true,true,packet.Id));wire.Send(new("pullError",packet.Id),stop.Token).ContinueWith(t=>_=t.Exception,TaskContinuationOptions.ExecuteSynchronously);break;}_=Task.Run(()=>SendFile(packet));break;}
 case "pullChunk":
 {
  // Chunks for ids that are no longer registered, such as after a failure or cancellation, are
  // dropped.
  if(!downloads.TryGetValue(packet.Id??"",out Download? d))break;
  // The lock orders chunk writes against cleanup in FetchCore and in the end handlers. Progress is
  // reported on the first chunk and then at most every Frequency/10 ticks, which is ten times a
  // second.
  lock(d){d.File?.Write(packet.Binary!);d.Hash.AppendData(packet.Binary!);d.Bytes+=packet.Binary!.Length;long now=Stopwatch.GetTimestamp();if(d.LastProgress==0||now-d.LastProgress>=Stopwatch.Frequency/10){d.LastProgress=now;progress(new TransferProgress(false,d.Bytes,d.Size,"Descargando: "+d.Name,false,false,true,packet.Id));}}
  break;
 }
 case "pullEnd":
 {
  // Because the id is removed first, a repeated pullEnd finds nothing and is answered with
  // pullError.
  if(!downloads.TryRemove(packet.Id??"",out Download? d)){await wire.Send(new("pullError",packet.Id),stop.Token);break;}
  bool ok;
  // The digest must be 32 bytes and is compared in fixed time. On a mismatch or a short byte
  // count, the file is deleted and Done is faulted. Done continues asynchronously, so the waiting
  // Fetch does not run inside this lock.
  lock(d){byte[]actual=d.Hash.GetHashAndReset();ok=packet.Binary!.Length==32&&Compat.FixedTimeEquals(actual,packet.Binary);d.File!.Dispose();d.File=null;if(!ok||d.Bytes!=d.Size){try{File.Delete(d.Path);}catch(IOException){}d.Done.TrySetException(new IOException("Descarga incompleta o alterada."));}else d.Done.TrySetResult(d.Path);}
  if(!ok||d.Bytes!=d.Size)await wire.Send(new("pullError",packet.Id),stop.Token);
  break;
 }
 case "pullError":
 {
  // This faults the waiting Fetch, and FetchCore's finally still deletes the partial file.
  if(downloads.TryRemove(packet.Id??"",out Download? d)){lock(d){d.File?.Dispose();d.File=null;d.Hash.Dispose();}d.Done.TrySetException(new IOException("El PC remoto no encontró ese archivo."));}
  break;
 }
 // UI delivery is not awaited; only its faults are observed.
 case "clipboardText":if(stop.IsCancellationRequested)return false;_=UiDelivery.Deliver(TextReceived,packet.Text??"").ContinueWith(t=>_=t.Exception,CancellationToken.None,TaskContinuationOptions.OnlyOnFaulted,TaskScheduler.Default);return true;
 default:return false;
}return true;}
 /// <summary>
 /// Text carries the offer id and Code carries the entry index. The file must still match the write
 /// time and length captured for the offer. The same 128 KiB chunks feed the digest sent in
 /// pullEnd. The finally block releases the gate only if it was entered.
 /// </summary>
 async Task SendFile(Packet request){bool entered=false;try{await sendGate.WaitAsync(stop.Token);entered=true;if(request.Text==null||!offers.TryGetValue(request.Text,out Source? source)||request.Code<0||request.Code>=source.Paths.Length||source.Offer.Entries[request.Code].Directory)throw new IOException("Selección expirada.");var entry=source.Offer.Entries[request.Code];string path=source.Paths[request.Code];if(File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint)||File.GetLastWriteTimeUtc(path)!=source.Modified[request.Code])throw new IOException("Archivo cambiado.");using FileStream file=new(path,FileMode.Open,FileAccess.Read,FileShare.Read,128<<10,true);if(file.Length!=entry.Size)throw new IOException("Archivo cambiado.");using IncrementalHash hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);byte[] buffer=new byte[128<<10];long total=0,lastProgress=0;progress(new TransferProgress(true,0,entry.Size,"Pegado solicitado: "+entry.Name,false,false,true,request.Id));for(int count;(count=await file.ReadAsync(buffer,stop.Token))>0;){hash.AppendData(buffer,0,count);await wire.Send(new("pullChunk",request.Id,Binary:buffer.AsSpan(0,count).ToArray()),stop.Token);total+=count;long now=Stopwatch.GetTimestamp();if(lastProgress==0||now-lastProgress>=Stopwatch.Frequency/10){lastProgress=now;progress(new TransferProgress(true,total,entry.Size,"Enviando: "+entry.Name,false,false,true,request.Id));}}if(sent.Count>128)sent.Clear();sent[request.Id]=(entry.Size,entry.Name);await wire.Send(new("pullEnd",request.Id,Binary:hash.GetHashAndReset()),stop.Token);}catch(Exception ex)when(ex is not OutOfMemoryException){if(!stop.IsCancellationRequested){progress(new TransferProgress(true,0,0,"No se pudo enviar el archivo solicitado",false,true,true,request.Id));try{await wire.Send(new("pullError",request.Id),stop.Token);}catch{}}}finally{if(entered)sendGate.Release();Interlocked.Decrement(ref sendRequests);}}
 /// <summary>
 /// This runs once; it cancels stop, which ends sends and waits, and it faults every pending
 /// download.
 /// </summary>
 public void Dispose(){if(Interlocked.Exchange(ref disposed,1)!=0)return;stop.Cancel();foreach(Download d in downloads.Values)d.Done.TrySetException(new IOException("La sesión remota se cerró."));offers.Clear();sent.Clear();}
 /// <summary>
 /// A Download opens its .partial file with CreateNew, so the constructor throws if a file with
 /// that name already exists.
 /// </summary>
 private sealed record Source(FileOffer Offer,string[] Paths,DateTime[]Modified);private sealed class Download(string path,long size,string name){public FileStream?File=new(path,FileMode.CreateNew,FileAccess.Write,FileShare.None,128<<10,true);public IncrementalHash Hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);public long Bytes,LastProgress;public TaskCompletionSource<string> Done=new(TaskCreationOptions.RunContinuationsAsynchronously);public string Path{get;}=path;public long Size{get;}=size;public string Name{get;}=name;}}
