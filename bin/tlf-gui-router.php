<?php
// Router of PHP's built-in server for the TLF window: it answers the window's health check, and every
// other path is served by the server itself from gui-web/, its document root.
if (parse_url($_SERVER['REQUEST_URI'], PHP_URL_PATH) === '/__tlf_health__') {
    header('Content-Type: text/plain');
    echo 'TLF GUI';
    return true;
}
return false;
