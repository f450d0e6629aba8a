<?php
// YER TUTUCU: merkez panel (burada edinilemeyen ayrı bir Laravel uygulaması) ve ajanın yerel
// sunucusunun çalıştırdığı Laravel uygulaması yerine. Ajanın panel uçlarına data/hesaplar.json'daki
// hesaplardan cevap verir (PANEL_VERI başka dosya verir); kendi durumunu (jetonlar, sıradaki işler,
// sonuçlar) storage/panel.json'da tutar (PANEL_DEPO başka dosya verir).
declare(strict_types=1);

$kok = dirname(__DIR__);
$veri = json_decode((string) file_get_contents(getenv('PANEL_VERI') ?: "$kok/data/hesaplar.json"), true);
$depoYolu = getenv('PANEL_DEPO') ?: "$kok/storage/panel.json";

function cevap(int $kod, array $govde): void
{
    http_response_code($kod);
    header('Content-Type: application/json; charset=utf-8');
    echo json_encode($govde, JSON_UNESCAPED_UNICODE);
    exit;
}

function govde(): array
{
    $g = json_decode((string) file_get_contents('php://input'), true);
    return is_array($g) ? $g : [];
}

/** Depoyu kilitli açar, $is ile değiştirir ve yazar; $is'in döndürdüğünü döner. */
function depo(callable $is)
{
    global $depoYolu;
    @mkdir(dirname($depoYolu), 0777, true);
    $f = fopen($depoYolu, 'c+');
    flock($f, LOCK_EX);
    $d = json_decode((string) stream_get_contents($f), true) ?: [];
    $d += ['ajanlar' => [], 'isler' => [], 'okc' => [], 'sira' => 0];
    $sonuc = $is($d);
    ftruncate($f, 0);
    rewind($f);
    fwrite($f, json_encode($d, JSON_UNESCAPED_UNICODE | JSON_PRETTY_PRINT));
    flock($f, LOCK_UN);
    fclose($f);
    return $sonuc;
}

function sube(int $id): ?array
{
    global $veri;
    foreach ($veri['subeler'] as $s) {
        if ($s['id'] === $id) return $s;
    }
    return null;
}

function ajanBilgisi(array $a): array
{
    return ['tenant' => $a['isletme'], 'tenant_id' => $a['isletme_id'], 'branch' => sube($a['sube_id'])['ad'] ?? null, 'name' => $a['ad']];
}

$yol = parse_url($_SERVER['REQUEST_URI'], PHP_URL_PATH);
$yontem = $_SERVER['REQUEST_METHOD'];

if ($yol === '/' && $yontem === 'GET') {
    header('Content-Type: text/html; charset=utf-8');
    echo '<!doctype html><title>Solralia Restoran</title><p>Solralia Restoran yerel uygulaması (port ' . $_SERVER['SERVER_PORT'] . ')</p>';
    exit;
}

// ---- Giriş: e-posta ve parolayla ajan jetonu ----
if ($yol === '/api/agent/connect' && $yontem === 'POST') {
    $g = govde();
    if (($g['email'] ?? '') === '' || ($g['password'] ?? '') === '') cevap(422, ['message' => 'E-posta ve parola gerekli.']);
    $hesap = null;
    foreach ($veri['hesaplar'] as $h) {
        if (strcasecmp($h['email'], $g['email']) === 0 && hash_equals($h['parola'], (string) $g['password'])) $hesap = $h;
    }
    if ($hesap === null) cevap(401, ['message' => 'E-posta ya da parola hatalı.']);
    $subeId = $g['branch_id'] ?? null;
    if ($subeId === null && count($hesap['subeler']) > 1) {
        cevap(200, ['branches' => array_map(fn($id) => ['id' => $id, 'name' => sube($id)['ad']], $hesap['subeler'])]);
    }
    $subeId = $subeId ?? $hesap['subeler'][0];
    if (!in_array($subeId, $hesap['subeler'], true)) cevap(422, ['message' => 'Bu hesap seçilen şubeye yetkili değil.']);
    $ajan = [
        'token' => bin2hex(random_bytes(32)),
        'email' => $hesap['email'],
        'isletme' => $hesap['isletme'],
        'isletme_id' => $hesap['isletme_id'],
        'sube_id' => $subeId,
        'ad' => ($g['device_name'] ?? '') !== '' ? $g['device_name'] : 'Ajan',
        'surum' => $g['version'] ?? null,
        'iptal' => false,
    ];
    depo(function (&$d) use ($ajan) { $d['ajanlar'][] = $ajan; });
    cevap(200, ['token' => $ajan['token'], 'agent' => ajanBilgisi($ajan)]);
}

// ---- Ajanın çalışma uçları: Bearer jetonla ----
if (str_starts_with($yol, '/api/agent/')) {
    $jeton = preg_match('/^Bearer\s+(\S+)$/', $_SERVER['HTTP_AUTHORIZATION'] ?? '', $m) ? $m[1] : '';
    $ajan = depo(function (&$d) use ($jeton) {
        foreach ($d['ajanlar'] as $a) {
            if ($jeton !== '' && hash_equals($a['token'], $jeton) && !$a['iptal']) return $a;
        }
        return null;
    });
    if ($ajan === null) cevap(401, ['message' => 'Unauthenticated.']);

    if ($yol === '/api/agent/hello' && $yontem === 'POST') {
        $g = govde();
        depo(function (&$d) use ($jeton, $g) {
            foreach ($d['ajanlar'] as &$a) {
                if ($a['token'] === $jeton) {
                    $a['surum'] = $g['version'] ?? $a['surum'];
                    $a['sistem_yazicilari'] = $g['system_printers'] ?? [];
                    $a['yazici_durumlari'] = $g['printer_states'] ?? [];
                    $a['yazar_kasalar'] = $g['okc'] ?? null;
                }
            }
        });
        cevap(200, ['agent' => ajanBilgisi($ajan), 'printers' => sube($ajan['sube_id'])['yazicilar'] ?? []]);
    }

    if ($yol === '/api/agent/jobs' && $yontem === 'GET') {
        $isler = depo(fn(&$d) => array_values(array_filter($d['isler'], fn($i) => $i['sube_id'] === $ajan['sube_id'] && $i['durum'] === 'bekliyor')));
        cevap(200, ['jobs' => array_map(fn($i) => ['id' => $i['id'], 'printer_id' => $i['printer_id'], 'type' => $i['type'], 'data' => $i['data']], $isler)]);
    }

    if (preg_match('#^/api/agent/jobs/(\d+)/result$#', $yol, $m) && $yontem === 'POST') {
        $g = govde();
        $bulundu = depo(function (&$d) use ($m, $g, $ajan) {
            foreach ($d['isler'] as &$i) {
                if ($i['id'] === (int) $m[1] && $i['sube_id'] === $ajan['sube_id']) {
                    $i['durum'] = !empty($g['ok']) ? 'basildi' : 'hata';
                    $i['mesaj'] = $g['message'] ?? null;
                    return true;
                }
            }
            return false;
        });
        cevap($bulundu ? 200 : 404, ['ok' => $bulundu]);
    }

    // ÖKC: şubenin (ya da şubesiz) bekleyen satışları ve komutları.
    $bizim = fn($i) => in_array($i['branch_id'] ?? null, [null, $ajan['sube_id']], true);
    if ($yol === '/api/agent/okc' && $yontem === 'GET') {
        $bekleyen = depo(fn(&$d) => $d['okc']);
        $ayikla = fn($tur) => array_values(array_map(fn($i) => array_diff_key($i, ['sonuc' => 0, 'tur_' => 0, 'branch_id' => 0]),
            array_filter($bekleyen, fn($i) => $i['tur_'] === $tur && $i['sonuc'] === null && $bizim($i))));
        cevap(200, ['isler' => $ayikla('isler'), 'komutlar' => $ayikla('komutlar')]);
    }

    if (preg_match('#^/api/agent/okc/(isler|komutlar)/(\d+)/sonuc$#', $yol, $m) && $yontem === 'POST') {
        $g = govde();
        $bulundu = depo(function (&$d) use ($m, $g, $bizim) {
            foreach ($d['okc'] as &$i) {
                if ($i['tur_'] === $m[1] && $i['id'] === (int) $m[2] && $bizim($i)) { $i['sonuc'] = $g; return true; }
            }
            return false;
        });
        cevap($bulundu ? 200 : 404, ['ok' => $bulundu]);
    }
}

/** ÖKC satışı (isler) ya da komutu (komutlar) sıraya koyar; gövde ajanın aldığı alanlardır. */
if (preg_match('#^/_panel/okc/(isler|komutlar)$#', $yol, $m) && $yontem === 'POST') {
    $g = govde();
    $id = depo(function (&$d) use ($g, $m) {
        $id = ++$d['sira'];
        $d['okc'][] = ['id' => $id, 'tur_' => $m[1], 'sonuc' => null] + $g;
        return $id;
    });
    cevap(201, ['id' => $id]);
}

if ($yol === '/_panel/okc' && $yontem === 'GET') {
    cevap(200, ['okc' => depo(fn(&$d) => $d['okc'])]);
}

// ---- Panelde bir kişinin yaptıkları (yer tutucunun kendi uçları) ----
if ($yol === '/_panel/print' && $yontem === 'POST') {
    $g = govde();
    $subeId = null;
    foreach ($veri['subeler'] as $s) {
        foreach ($s['yazicilar'] as $y) {
            if ($y['id'] === ($g['printer_id'] ?? null)) $subeId = $s['id'];
        }
    }
    if ($subeId === null) cevap(422, ['message' => 'Yazıcı bulunamadı.']);
    $id = depo(function (&$d) use ($g, $subeId) {
        $id = ++$d['sira'];
        $d['isler'][] = [
            'id' => $id, 'sube_id' => $subeId, 'printer_id' => $g['printer_id'], 'type' => $g['type'] ?? 'fis',
            'data' => $g['data'] ?? base64_encode((string) ($g['text'] ?? '')), 'durum' => 'bekliyor', 'mesaj' => null,
        ];
        return $id;
    });
    cevap(201, ['id' => $id]);
}

if ($yol === '/_panel/jobs' && $yontem === 'GET') {
    cevap(200, ['jobs' => depo(fn(&$d) => $d['isler'])]);
}

if ($yol === '/_panel/agents' && $yontem === 'GET') {
    cevap(200, ['agents' => depo(fn(&$d) => array_map(fn($a) => array_diff_key($a, ['token' => 0]), $d['ajanlar']))]);
}

/** Jetonu (verilmezse tüm jetonları) geçersiz kılar. */
if ($yol === '/_panel/revoke' && $yontem === 'POST') {
    $g = govde();
    $adet = depo(function (&$d) use ($g) {
        $n = 0;
        foreach ($d['ajanlar'] as &$a) {
            if (!isset($g['token']) || $a['token'] === $g['token']) { $a['iptal'] = true; $n++; }
        }
        return $n;
    });
    cevap(200, ['revoked' => $adet]);
}

cevap(404, ['message' => 'Bulunamadı.']);
