/*
 * Stand-in for the vendor OCR SDKs OCR\CmOCRSDK_IRIS.dll and CamSDK\MysherOCR.dll, which can't be had here:
 * one library, laid out under both names.
 * It has only the functions that the C# code calls, with the ABI that its DllImports marshal,
 * and hands the work on: recognition, PDF and orientation to Tesseract, images to Leptonica,
 * drawn text to Leptonica's built-in bitmap font (ASCII only, for the vendor's text rendering),
 * .xlsx to libxlsxwriter, .docx to a minimal OOXML package written with libzip.
 * The SDK holds global state: one caller at a time.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <tesseract/capi.h>
#include <leptonica/allheaders.h>
#include <xlsxwriter.h>
#include <zip.h>

typedef int (*iris_callback)(int pos, int page, int state, int nThreadIndex);
typedef void (*mysher_callback)(int current, int total);

/* What a recognition writes. */
enum { TXT, DOCX, XLSX, PDF, PDF_TEXT };

static TessBaseAPI *api;       /* the recognition engine, loaded for lang */
static char lang[256];
static TessBaseAPI *osd;       /* the orientation engine, also used to list the languages */
static char **files;           /* the recognition list */
static int nfiles;
static iris_callback progress;
static volatile int cancelled;
static int pdf_type = 1;
static mysher_callback mysher_progress;
#define MAX_LINES 1024
static char *read_file;        /* the picture last read by mysher_ocr_jpg_rec, its lines and their boxes */
static char *read_lines[MAX_LINES];
static int read_boxes[MAX_LINES][4];
static int read_count;

/* Loads the engine for a Tesseract language (codes joined by '+'); 0 on success. */
static int engine(const char *code)
{
    if (!code || !*code)
        return -1;
    if (api && !strcmp(lang, code))
        return 0;
    if (!api)
        api = TessBaseAPICreate();
    lang[0] = 0;
    if (TessBaseAPIInit3(api, NULL, code))
        return -1;
    TessBaseAPISetVariable(api, "debug_file", "/dev/null");
    snprintf(lang, sizeof lang, "%s", code);
    return 0;
}

static TessBaseAPI *osd_engine(void)
{
    if (!osd)
    {
        osd = TessBaseAPICreate();
        if (TessBaseAPIInit3(osd, NULL, "osd"))
        {
            TessBaseAPIDelete(osd);
            osd = NULL;
        }
    }
    return osd;
}

static void clear_list(void)
{
    while (nfiles > 0)
        free(files[--nfiles]);
}

static void stop_engines(void)
{
    if (api)
        TessBaseAPIDelete(api);
    if (osd)
        TessBaseAPIDelete(osd);
    api = osd = NULL;
    lang[0] = 0;
}

static int ext_is(const char *path, const char *ext)
{
    size_t n = strlen(path), m = strlen(ext);
    return n >= m && !strcasecmp(path + n - m, ext);
}

/* The next line of *text that isn't empty, or NULL. */
static char *next_line(char **text)
{
    char *line;
    while ((line = strsep(text, "\n")) && !*line)
        ;
    return line;
}

static int write_txt(const char *dst, const char *text)
{
    FILE *f = fopen(dst, "wb");
    int ok = f && fputs(text, f) >= 0;
    return f && !fclose(f) && ok;
}

static int write_xlsx(const char *dst, char *text)
{
    lxw_workbook *book = workbook_new(dst);
    lxw_worksheet *sheet = book ? workbook_add_worksheet(book, NULL) : NULL;
    char *line;
    int row = 0;
    if (!sheet)
        return 0;
    while ((line = next_line(&text)))
        worksheet_write_string(sheet, row++, 0, line, NULL);
    return workbook_close(book) == LXW_NO_ERROR;
}

static int add_part(zip_t *zip, const char *name, const char *data, size_t size)
{
    zip_source_t *src = zip_source_buffer(zip, data, size, 0);
    if (src && zip_file_add(zip, name, src, ZIP_FL_OVERWRITE) >= 0)
        return 1;
    zip_source_free(src);
    return 0;
}

#define XML_HEAD "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
#define OOXML "http://schemas.openxmlformats.org/"

static int write_docx(const char *dst, char *text)
{
    static const char types[] = XML_HEAD "<Types xmlns=\"" OOXML "package/2006/content-types\">"
        "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
        "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
        "<Override PartName=\"/word/document.xml\" ContentType=\"application/"
        "vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>";
    static const char rels[] = XML_HEAD "<Relationships xmlns=\"" OOXML "package/2006/relationships\">"
        "<Relationship Id=\"rId1\" Type=\"" OOXML "officeDocument/2006/relationships/officeDocument\""
        " Target=\"word/document.xml\"/></Relationships>";
    char *doc, *line, *c;
    size_t size;
    int err, ok;
    FILE *f = open_memstream(&doc, &size);
    zip_t *zip;
    fputs(XML_HEAD "<w:document xmlns:w=\"" OOXML "wordprocessingml/2006/main\"><w:body>", f);
    while ((line = next_line(&text)))
    {
        fputs("<w:p><w:r><w:t xml:space=\"preserve\">", f);
        for (c = line; *c; c++)
            fputs(*c == '&' ? "&amp;" : *c == '<' ? "&lt;" : *c == '>' ? "&gt;" : (char[]){ *c, 0 }, f);
        fputs("</w:t></w:r></w:p>", f);
    }
    fputs("</w:body></w:document>", f);
    fclose(f);
    zip = zip_open(dst, ZIP_CREATE | ZIP_TRUNCATE, &err);
    ok = zip && add_part(zip, "[Content_Types].xml", types, sizeof types - 1)
        && add_part(zip, "_rels/.rels", rels, sizeof rels - 1)
        && add_part(zip, "word/document.xml", doc, size);
    if (zip && (!ok || zip_close(zip) < 0))
    {
        zip_discard(zip);
        ok = 0;
    }
    free(doc);
    return ok;
}

/*
 * Recognises the files in order in a Tesseract language and writes dst in the given format.
 * step(done, total, state) is called after each page (state 4), before writing (11) and when
 * done (0); it stops the work when it returns 0. 0 on success; on failure no file is left.
 */
static int convert(char **list, int count, const char *dst, const char *code, int format, int quality,
                   int (*step)(int, int, int))
{
    TessResultRenderer *pdf = NULL;
    char base[4096], part[4096 + 8], jpg_quality[16], *text, *t;
    size_t size;
    int i, ok = count > 0 && !engine(code);
    FILE *mem;
    if (!ok)
        return -1;
    snprintf(base, sizeof base, "%s.part", dst);
    snprintf(part, sizeof part, "%s.pdf", base);
    if (format >= PDF)
    {
        snprintf(jpg_quality, sizeof jpg_quality, "%d", quality > 0 ? quality : 85);
        TessBaseAPISetVariable(api, "jpg_quality", jpg_quality);
        pdf = TessPDFRendererCreate(base, TessBaseAPIGetDatapath(api), format == PDF_TEXT);
        ok = pdf && TessResultRendererBeginDocument(pdf, "");
    }
    mem = open_memstream(&text, &size);
    for (i = 0; ok && i < count; i++)
    {
        PIX *pix = pixRead(list[i]);
        ok = pix && TessBaseAPIProcessPage(api, pix, i, list[i], NULL, 0, pdf);
        if (ok && (t = TessBaseAPIGetUTF8Text(api)))
        {
            fputs(t, mem);
            TessDeleteText(t);
        }
        pixDestroy(&pix);
        ok = ok && step(i + 1, count, 4);
    }
    fclose(mem);
    ok = ok && step(count, count, 11);
    if (pdf)
    {
        ok = TessResultRendererEndDocument(pdf) && ok;
        TessDeleteResultRenderer(pdf);
    }
    if (ok && !(ok = format >= PDF ? !rename(part, dst) : format == DOCX ? write_docx(dst, text)
                : format == XLSX ? write_xlsx(dst, text) : write_txt(dst, text)))
        remove(dst);
    remove(part);
    free(text);
    if (ok)
        step(count, count, 0);
    return ok ? 0 : -1;
}

/* IRIS SDK */

int CmOCRSDK_Init(void)
{
    clear_list();
    if (!api)
        api = TessBaseAPICreate();
    return 0;
}

int CmOCRSDK_UnInit(void)
{
    clear_list();
    stop_engines();
    return 0;
}

/* Counts the installed Tesseract languages (osd left out), and copies the one at index into name. */
static int64_t languages(int64_t index, char *name)
{
    char **all = osd_engine() ? TessBaseAPIGetAvailableLanguagesAsVector(osd) : NULL;
    int64_t count = 0;
    int i;
    for (i = 0; all && all[i]; i++)
        if (strcmp(all[i], "osd") && count++ == index)
            strcpy(name, all[i]);
    if (all)
        TessDeleteTextArray(all);
    return count;
}

int CmOCRSDK_GetLanguageCount(int64_t *count)
{
    *count = languages(-1, NULL);
    return 0;
}

int CmOCRSDK_GetLanguageName(int index, char *name)
{
    return index >= 0 && index < languages(index, name) ? 0 : -1;
}

int CmOCRSDK_AddFileToRecognizeList(const char *path)
{
    char **grown = realloc(files, (nfiles + 1) * sizeof *files);
    if (!grown)
        return -1;
    files = grown;
    files[nfiles++] = strdup(path);
    return 0;
}

static int iris_step(int done, int total, int state)
{
    return (!progress || progress(done, total, state, 0)) && !cancelled;
}

int CmOCRSDK_ConvertToFile(const char *dst, const char *language)
{
    int format = ext_is(dst, ".pdf") ? (pdf_type == 2 ? PDF_TEXT : PDF)
        : ext_is(dst, ".docx") ? DOCX : ext_is(dst, ".xlsx") ? XLSX : TXT;
    int ret;
    cancelled = 0;
    ret = convert(files, nfiles, dst, language, format, 0, iris_step);
    clear_list();
    return ret;
}

/* Turns src upright into dst. angle: the clockwise turn of src's text, 0 to find it with OSD. */
int CmOCRSDK_DetectOrientation(const char *src, const char *dst, const char *language, int64_t angle)
{
    PIX *pix = pixRead(src), *upright;
    int deg = (int)angle, ok = pix != NULL;
    const char *script;        /* the engine's own string: not freed here */
    float conf;
    (void)language;
    if (ok && !deg)
    {
        ok = osd_engine() != NULL;
        if (ok)
        {
            TessBaseAPISetImage2(osd, pix);
            ok = TessBaseAPIDetectOrientationScript(osd, &deg, &conf, &script, &conf);
        }
    }
    if (ok)
    {
        upright = pixRotateOrth(pix, (360 - deg % 360) / 90 % 4);
        ok = upright && !pixWriteImpliedFormat(dst, upright, 0, 0);
        pixDestroy(&upright);
    }
    pixDestroy(&pix);
    return ok ? 0 : -1;
}

int CmOCRSDK_RegProgressBarCallBack(iris_callback callbackFun)
{
    progress = callbackFun;
    return 0;
}

int CmOCRSDK_CancelProcess(void)
{
    cancelled = 1;
    return 0;
}

int CmOCRSDK_SetPdfParameter(int type, int pdfversion, int count)
{
    (void)pdfversion;
    (void)count;
    pdf_type = type;
    return 0;
}

/* Mysher SDK */

int init(const char *lang)
{
    return !engine(lang);
}

int uninit(void)
{
    stop_engines();
    return 1;
}

static int mysher_step(int done, int total, int state)
{
    if (state == 4 && mysher_progress)
        mysher_progress(done, total);
    return 1;
}

static int mysher_convert(char **infilename, int count, const char *dstPath, const char *lang, int format,
                          int quality, mysher_callback callBackMysher)
{
    mysher_progress = callBackMysher;
    return !convert(infilename, count, dstPath, lang, format, quality, mysher_step);
}

int mysher_ocr_txt(char **infilename, int count, const char *dstPath, const char *lang, mysher_callback callBackMysher)
{
    return mysher_convert(infilename, count, dstPath, lang, TXT, 0, callBackMysher);
}

int mysher_ocr_word(char **infilename, int count, const char *dstPath, const char *lang, mysher_callback callBackMysher)
{
    return mysher_convert(infilename, count, dstPath, lang, DOCX, 0, callBackMysher);
}

int mysher_ocr_table(char **infilename, int count, const char *dstPath, const char *lang, mysher_callback callBackMysher)
{
    return mysher_convert(infilename, count, dstPath, lang, XLSX, 0, callBackMysher);
}

/* type 2: the page image under the text; 1: text only. quality: the JPEG quality of the page images. */
unsigned char mysher_ocr_pdf(char **infilename, int count, const char *outfilename, int type, int quality,
                             const char *language, mysher_callback callBackMysher)
{
    return mysher_convert(infilename, count, outfilename, language, type == 1 ? PDF_TEXT : PDF, quality,
                          callBackMysher);
}

/* Recognises the picture and puts its text lines in data, held until the next call; how many, 0 on failure. */
int mysher_ocr_jpg_rec(const char *infilename, char **data, const char *language)
{
    TessResultIterator *it;
    PIX *pix;
    char *text;
    int *box;
    free(read_file);
    read_file = NULL;
    while (read_count > 0)
        free(read_lines[--read_count]);
    if (engine(language) || !(pix = pixRead(infilename)))
        return 0;
    TessBaseAPISetImage2(api, pix);
    if (!TessBaseAPIRecognize(api, NULL) && (it = TessBaseAPIGetIterator(api)))
    {
        do
        {
            text = TessResultIteratorGetUTF8Text(it, RIL_TEXTLINE);
            box = read_boxes[read_count];
            if (text)
                text[strcspn(text, "\n")] = 0;
            if (text && *text && TessPageIteratorBoundingBox(TessResultIteratorGetPageIteratorConst(it),
                                                             RIL_TEXTLINE, box, box + 1, box + 2, box + 3))
            {
                data[read_count] = read_lines[read_count] = strdup(text);
                read_count++;
            }
            TessDeleteText(text);
        } while (read_count < MAX_LINES && TessResultIteratorNext(it, RIL_TEXTLINE));
        TessResultIteratorDelete(it);
    }
    pixDestroy(&pix);
    read_file = strdup(infilename);
    return read_count;
}

/* Writes data[i] in place of line i of the picture last read by mysher_ocr_jpg_rec; 0 on success. */
int mysher_ocr_jpg(const char *infilename, const char **data, const char *translateToLang)
{
    PIX *pix, *page;
    int i, ok;
    (void)translateToLang;
    if (!read_file || strcmp(infilename, read_file) || !(pix = pixRead(infilename)))
        return -1;
    page = pixConvertTo32(pix);
    for (i = 0; page && i < read_count; i++)
    {
        int *b = read_boxes[i], height = b[3] - b[1], size = height * 20 / 84 & ~1, pad = height / 8;
        BOX *box = boxCreate(b[0] - pad, b[1] - pad, b[2] - b[0] + 2 * pad, height + 2 * pad);
        L_BMF *font = bmfCreate(NULL, size < 4 ? 4 : size > 20 ? 20 : size);
        pixSetInRect(page, box);
        if (font)
            pixSetTextline(page, font, data[i], 0x01010100, b[0], b[3] - height / 4, NULL, NULL);
        bmfDestroy(&font);
        boxDestroy(&box);
    }
    ok = page && !pixWriteImpliedFormat(infilename, page, 0, 0);
    pixDestroy(&page);
    pixDestroy(&pix);
    return ok ? 0 : -1;
}
