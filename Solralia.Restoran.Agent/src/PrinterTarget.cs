namespace Solralia.Restoran.Agent;

/// <summary>
/// Bir fiş yazıcısının bağlantı tarifi.
///
/// <para>Connection "network" ise Target IPv4/hostname, Port TCP portu olur; sistem yazıcısı
/// ise Target işletim sistemindeki kuyruk adı olur (Port yok sayılır).</para>
/// </summary>
public sealed record PrinterTarget(string Connection, string Target, int Port, string Name);
