// YER TUTUCU: Inpos'un eşleme aracı inposgmp3.exe (üreticinin programı, burada yok) yerine. Gerçek
// araç, biri iki cihazda da tuşlara basarken yazar kasayı bu bilgisayarla eşler; yer tutucu kasa
// (stubs/inpos/InposExt) eşleme istemediği için bu program hemen çıkar. Hiçbir şey yazmaz: Mono'da
// köprü sunucusunun standart çıkışını paylaşır.
internal static class Program
{
    private static int Main() => 0;
}
