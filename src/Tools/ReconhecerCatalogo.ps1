# Reconhece um catálogo de oportunidades em PDF (CatalogoOportunidadesService.ImportarAsync).
# Grava em -Destino uma imagem pagina-NNN.png por página (Poppler pdftoppm) e reconhecimento.json com,
# para cada página, o tamanho da imagem e as linhas de texto com a posição em pixels dessa imagem
# (Poppler pdftotext -bbox-layout). Legendas e áreas são conferidas pelo programa, não aqui.
param(
    [Parameter(Mandatory)][string]$Pdf,
    [Parameter(Mandatory)][string]$Destino
)
$ErrorActionPreference = 'Stop'
# Mensagens de erro sem cores: o programa mostra o que sai em stderr.
if ($PSStyle) { $PSStyle.OutputRendering = 'PlainText' }
$resolucao = 100

$texto = Join-Path $Destino 'texto.html'
& pdftotext -bbox-layout -enc UTF-8 $Pdf $texto
if ($LASTEXITCODE -ne 0) { throw "pdftotext terminou com o código $LASTEXITCODE." }
[xml]$documento = [IO.File]::ReadAllText($texto, [Text.Encoding]::UTF8)
Remove-Item $texto

$paginas = @()
$numero = 0
foreach ($pagina in @($documento.html.body.doc.page)) {
    $numero++
    $base = Join-Path $Destino ('pagina-{0:000}' -f $numero)
    & pdftoppm -png -r $resolucao -f $numero -l $numero -singlefile $Pdf $base
    if ($LASTEXITCODE -ne 0) { throw "pdftoppm terminou com o código $LASTEXITCODE na página $numero." }
    # Largura e altura da imagem vêm do cabeçalho IHDR do PNG (bytes 16 a 23, big-endian).
    $png = [IO.File]::ReadAllBytes("$base.png")
    $largura = ([int]$png[16] -shl 24) -bor ([int]$png[17] -shl 16) -bor ([int]$png[18] -shl 8) -bor $png[19]
    $altura = ([int]$png[20] -shl 24) -bor ([int]$png[21] -shl 16) -bor ([int]$png[22] -shl 8) -bor $png[23]
    # O texto vem em pontos da página; a escala leva para os pixels da imagem.
    $escalaX = $largura / [double]$pagina.width
    $escalaY = $altura / [double]$pagina.height
    $linhas = @(foreach ($linha in $pagina.SelectNodes('.//*[local-name()="line"]')) {
        [ordered]@{
            Text   = ($linha.ChildNodes | ForEach-Object InnerText) -join ' '
            X      = [math]::Round([double]$linha.xMin * $escalaX, 2)
            Y      = [math]::Round([double]$linha.yMin * $escalaY, 2)
            Width  = [math]::Round(([double]$linha.xMax - [double]$linha.xMin) * $escalaX, 2)
            Height = [math]::Round(([double]$linha.yMax - [double]$linha.yMin) * $escalaY, 2)
        }
    })
    $paginas += [ordered]@{ Numero = $numero; Width = $largura; Height = $altura; Linhas = $linhas }
}
$json = ConvertTo-Json -InputObject @($paginas) -Depth 5
[IO.File]::WriteAllText((Join-Path $Destino 'reconhecimento.json'), $json, [Text.UTF8Encoding]::new($false))
