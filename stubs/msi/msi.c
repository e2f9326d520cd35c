/*
 * Stand-in for Windows Installer (msi.dll), which Linux lacks: Mono loads this library for the
 * DllImport("msi.dll") calls in src/InstallSoftware/Msi.cs. It is not Windows Installer. It reads
 * real .msi packages through Debian's libmsi and keeps, in place of the registry, one record per
 * installed product (ProductCode.ini: UpgradeCode, VersionString, LocalPackage) and the cached
 * package (ProductCode.msi) in the folder named by MSI_STUB_PRODUCTS, by default
 * $HOME/.msi-stub-products. Installing writes no file of the package anywhere else, and the
 * stand-in never restarts the machine. Only the calls that Msi.cs makes; strings cross as UTF-16.
 */
#include <libmsi.h>
#include <glib/gstdio.h>
#include <string.h>

#define ERROR_SUCCESS 0
#define ERROR_OPEN_FAILED 110
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INSTALL_USEREXIT 1602
#define ERROR_INSTALL_FAILURE 1603
#define ERROR_UNKNOWN_PRODUCT 1605
#define ERROR_UNKNOWN_PROPERTY 1608
#define ERROR_BAD_QUERY_SYNTAX 1615
#define ERROR_FUNCTION_FAILED 1627
#define ERROR_INSTALL_PACKAGE_OPEN_FAILED 1619
#define ERROR_SUCCESS_REBOOT_REQUIRED 3010

#define IDCANCEL 2
#define INSTALLMESSAGE_PROGRESS 0x0A000000u
#define INSTALLLOGMODE_PROGRESS (1u << 10)
#define PAUSE_PER_FILE_US 1000000

typedef int (*INSTALLUI_HANDLER)(void *context, unsigned int messageType, const gunichar2 *message);

static int ui_level = 1; /* INSTALLUILEVEL_DEFAULT */
static INSTALLUI_HANDLER ui_handler;
static unsigned int ui_filter;
static void *ui_context;

/* Helpers */

static gchar *utf8(const gunichar2 *s)
{
    return s ? g_utf16_to_utf8(s, -1, NULL, NULL, NULL) : g_strdup("");
}

/* Windows' in-out length: the buffer's size in characters going in, the value's length coming
 * back, and ERROR_MORE_DATA when the value and its terminator do not fit. */
static unsigned int copy_out(const gchar *value, gunichar2 *buf, int *len)
{
    glong n = 0;
    gunichar2 *w = g_utf8_to_utf16(value, -1, NULL, &n, NULL);
    unsigned int ret = ERROR_SUCCESS;

    if (buf && n < *len)
        memcpy(buf, w, (n + 1) * sizeof(gunichar2));
    else if (buf)
        ret = ERROR_MORE_DATA;
    *len = n;
    g_free(w);
    return ret;
}

static gchar *products_folder(void)
{
    const gchar *folder = g_getenv("MSI_STUB_PRODUCTS");
    return folder ? g_strdup(folder) : g_build_filename(g_get_home_dir(), ".msi-stub-products", NULL);
}

static gchar *product_file(const gchar *productCode, const gchar *extension)
{
    gchar *folder = products_folder(), *name = g_strconcat(productCode, extension, NULL);
    gchar *path = g_build_filename(folder, name, NULL);
    g_free(folder);
    g_free(name);
    return path;
}

/* The first column of the first row that the query gives for one parameter, or NULL. */
static gchar *query_value(LibmsiDatabase *db, const gchar *sql, const gchar *parameter)
{
    gchar *value = NULL;
    LibmsiQuery *query = libmsi_query_new(db, sql, NULL);
    LibmsiRecord *params = libmsi_record_new(1), *rec = NULL;

    libmsi_record_set_string(params, 1, parameter);
    if (query && libmsi_query_execute(query, params, NULL) && (rec = libmsi_query_fetch(query, NULL)))
        value = libmsi_record_get_string(rec, 1);
    if (rec)
        g_object_unref(rec);
    if (query)
        g_object_unref(query);
    g_object_unref(params);
    return value;
}

static gchar *package_property(LibmsiDatabase *db, const gchar *name)
{
    return query_value(db, "SELECT `Value` FROM `Property` WHERE `Property` = ?", name);
}

/* Sends a progress message to the external handler when its filter holds Progress; returns
 * FALSE when the handler cancels. */
static gboolean send_progress(int subtype, int ticks)
{
    gboolean go_on = TRUE;

    if (ui_handler && (ui_filter & INSTALLLOGMODE_PROGRESS))
    {
        gchar *message = g_strdup_printf("1: %d 2: %d 3: 0 4: 0 ", subtype, ticks);
        gunichar2 *w = g_utf8_to_utf16(message, -1, NULL, NULL, NULL);
        go_on = ui_handler(ui_context, INSTALLMESSAGE_PROGRESS, w) != IDCANCEL;
        g_free(w);
        g_free(message);
    }
    return go_on;
}

/* Package database */

unsigned int MsiOpenDatabase(const gunichar2 *path, void *persist, LibmsiDatabase **database)
{
    gchar *p = utf8(path);
    *database = libmsi_database_new(p, LIBMSI_DB_FLAGS_READONLY, NULL, NULL);
    g_free(p);
    return *database ? ERROR_SUCCESS : ERROR_OPEN_FAILED;
}

int MsiDatabaseOpenView(LibmsiDatabase *database, const gunichar2 *sql, LibmsiQuery **view)
{
    gchar *q = utf8(sql);
    *view = libmsi_query_new(database, q, NULL);
    g_free(q);
    return *view ? ERROR_SUCCESS : ERROR_BAD_QUERY_SYNTAX;
}

int MsiViewExecute(LibmsiQuery *view, LibmsiRecord *params)
{
    return libmsi_query_execute(view, params, NULL) ? ERROR_SUCCESS : ERROR_FUNCTION_FAILED;
}

unsigned int MsiViewFetch(LibmsiQuery *view, LibmsiRecord **record)
{
    *record = libmsi_query_fetch(view, NULL);
    return *record ? ERROR_SUCCESS : ERROR_NO_MORE_ITEMS;
}

int MsiRecordGetString(LibmsiRecord *record, int field, gunichar2 *buf, int *len)
{
    gchar *value = libmsi_record_get_string(record, field);
    unsigned int ret = copy_out(value ? value : "", buf, len);
    g_free(value);
    return ret;
}

unsigned int MsiCloseHandle(GObject *handle)
{
    g_object_unref(handle);
    return ERROR_SUCCESS;
}

/* Installed products */

int MsiSetInternalUI(int level, void **window)
{
    int previous = ui_level;
    ui_level = level;
    return previous;
}

INSTALLUI_HANDLER MsiSetExternalUI(INSTALLUI_HANDLER handler, unsigned int filter, void *context)
{
    INSTALLUI_HANDLER previous = ui_handler;
    ui_handler = handler;
    ui_filter = filter;
    ui_context = context;
    return previous;
}

/* The index-th installed product with this upgrade code, in the folder's sorted order. */
unsigned int MsiEnumRelatedProducts(const gunichar2 *upgradeCode, int reserved, int index, gunichar2 *productCode)
{
    gchar *folder = products_folder(), *code = utf8(upgradeCode);
    GDir *dir = g_dir_open(folder, 0, NULL);
    GPtrArray *names = g_ptr_array_new_with_free_func(g_free);
    const gchar *name;
    unsigned int ret = ERROR_NO_MORE_ITEMS;

    while (dir && (name = g_dir_read_name(dir)))
        if (g_str_has_suffix(name, ".ini"))
            g_ptr_array_add(names, g_strndup(name, strlen(name) - 4));
    g_ptr_array_sort(names, (GCompareFunc)g_strcmp0);

    for (guint i = 0; i < names->len && ret == ERROR_NO_MORE_ITEMS; i++)
    {
        gchar *path = product_file(g_ptr_array_index(names, i), ".ini");
        GKeyFile *record = g_key_file_new();
        gchar *related = g_key_file_load_from_file(record, path, 0, NULL) ? g_key_file_get_string(record, "Product", "UpgradeCode", NULL) : NULL;
        int length = 39;

        if (related && g_ascii_strcasecmp(related, code) == 0 && index-- == 0)
            ret = copy_out(g_ptr_array_index(names, i), productCode, &length);
        g_free(related);
        g_key_file_free(record);
        g_free(path);
    }

    if (dir)
        g_dir_close(dir);
    g_ptr_array_free(names, TRUE);
    g_free(code);
    g_free(folder);
    return ret;
}

int MsiGetProductInfo(const gunichar2 *product, const gunichar2 *property, gunichar2 *buf, int *len)
{
    gchar *code = utf8(product), *prop = utf8(property), *path = product_file(code, ".ini"), *value = NULL;
    GKeyFile *record = g_key_file_new();
    int ret = ERROR_UNKNOWN_PRODUCT;

    if (g_key_file_load_from_file(record, path, 0, NULL))
        ret = (value = g_key_file_get_string(record, "Product", prop, NULL)) ? copy_out(value, buf, len) : ERROR_UNKNOWN_PROPERTY;

    g_free(value);
    g_key_file_free(record);
    g_free(path);
    g_free(prop);
    g_free(code);
    return ret;
}

/* Installs, or with REMOVE=ALL removes, the product that the package holds. A package that
 * schedules a reboot gives ERROR_SUCCESS_REBOOT_REQUIRED, as with REBOOT=ReallySuppress. */
unsigned int MsiInstallProduct(const gunichar2 *packagePath, const gunichar2 *commandLine)
{
    gchar *package = utf8(packagePath), *args = utf8(commandLine);
    gchar **tokens = g_strsplit(args, " ", -1);
    gboolean remove_all = FALSE;
    LibmsiDatabase *db = libmsi_database_new(package, LIBMSI_DB_FLAGS_READONLY, NULL, NULL);
    gchar *productCode = NULL, *upgradeCode = NULL, *version = NULL, *reboot = NULL;
    gchar *record_path = NULL, *cache_path = NULL;
    unsigned int ret = ERROR_SUCCESS;

    for (int i = 0; tokens[i]; i++)
        remove_all |= g_ascii_strcasecmp(tokens[i], "REMOVE=ALL") == 0;

    if (!db)
    {
        ret = ERROR_INSTALL_PACKAGE_OPEN_FAILED;
        goto done;
    }
    productCode = package_property(db, "ProductCode");
    upgradeCode = package_property(db, "UpgradeCode");
    version = package_property(db, "ProductVersion");
    reboot = query_value(db, "SELECT `Action` FROM `InstallExecuteSequence` WHERE `Action` = ?", "ScheduleReboot");
    if (!productCode || !upgradeCode || !version)
    {
        ret = ERROR_INSTALL_FAILURE;
        goto done;
    }
    record_path = product_file(productCode, ".ini");
    cache_path = product_file(productCode, ".msi");

    if (remove_all)
    {
        if (g_remove(record_path) != 0)
            ret = ERROR_UNKNOWN_PRODUCT;
        g_remove(cache_path);
    }
    else
    {
        GArray *sizes = g_array_new(FALSE, FALSE, sizeof(int));
        LibmsiQuery *files = libmsi_query_new(db, "SELECT `FileSize` FROM `File`", NULL);
        LibmsiRecord *rec;
        int total = 0;
        gchar *contents = NULL, *folder = products_folder();
        gsize length = 0;

        if (files && libmsi_query_execute(files, NULL, NULL))
            while ((rec = libmsi_query_fetch(files, NULL)))
            {
                int size = libmsi_record_get_int(rec, 1);
                g_array_append_val(sizes, size);
                total += size;
                g_object_unref(rec);
            }

        // ProgressTotal, then a ProgressAdd for each file, its size as ticks.
        gboolean go_on = send_progress(0, total);
        for (guint i = 0; i < sizes->len && go_on; i++)
        {
            g_usleep(PAUSE_PER_FILE_US);
            go_on = send_progress(2, g_array_index(sizes, int, i));
        }

        if (!go_on)
            ret = ERROR_INSTALL_USEREXIT;
        else if (g_mkdir_with_parents(folder, 0755) != 0 || !g_file_get_contents(package, &contents, &length, NULL) ||
                 !g_file_set_contents(cache_path, contents, length, NULL))
            ret = ERROR_INSTALL_FAILURE;
        else
        {
            GKeyFile *record = g_key_file_new();
            g_key_file_set_string(record, "Product", "UpgradeCode", upgradeCode);
            g_key_file_set_string(record, "Product", "VersionString", version);
            g_key_file_set_string(record, "Product", "LocalPackage", cache_path);
            if (!g_key_file_save_to_file(record, record_path, NULL))
                ret = ERROR_INSTALL_FAILURE;
            g_key_file_free(record);
        }

        g_free(folder);
        g_free(contents);
        if (files)
            g_object_unref(files);
        g_array_free(sizes, TRUE);
    }

    if (ret == ERROR_SUCCESS && reboot)
        ret = ERROR_SUCCESS_REBOOT_REQUIRED;

done:
    g_free(cache_path);
    g_free(record_path);
    g_free(reboot);
    g_free(version);
    g_free(upgradeCode);
    g_free(productCode);
    if (db)
        g_object_unref(db);
    g_strfreev(tokens);
    g_free(args);
    g_free(package);
    return ret;
}

