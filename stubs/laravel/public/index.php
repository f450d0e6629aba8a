<?php
// STAND-IN for the central panel (a separate Laravel application that cannot be had here) and for
// the Laravel app bundled with the agent's local server. It answers the agent's panel endpoints
// from the accounts in data/hesaplar.json (PANEL_VERI overrides the file) and keeps its own state
// (tokens, queued jobs, results) in storage/panel.json (PANEL_DEPO overrides it).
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

cevap(404, ['message' => 'Bulunamadı.']);
