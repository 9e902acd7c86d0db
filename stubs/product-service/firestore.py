"""Stand-in for Firestore's REST interface (firestore.googleapis.com/v1), as the program's
Firestore clients call it: document read (GET), write (PATCH, with or without updateMask),
delete (DELETE), collection listing (GET with pageSize/pageToken) and :commit. Documents are
held in memory while the process runs, for any project id.

The licence and application-configuration collections (app_licenses, app_config) are never
served: every request that touches them is refused, so nothing here stands in for a licence.
A request needs a bearer token; tokens are not checked further (no sign-in is served).
"""
import datetime
import re
import threading
import urllib.parse

REFUSED_COLLECTIONS = ("app_licenses", "app_config")
VALUE_KINDS = ("nullValue", "booleanValue", "integerValue", "doubleValue", "timestampValue",
               "stringValue", "bytesValue", "referenceValue", "geoPointValue", "arrayValue",
               "mapValue")
PATH_PATTERN = re.compile(r"^/v1/projects/([^/]+)/databases/([^/]+)/documents(/[^:]*)?(?::(\w+))?$")


class FirestoreError(Exception):
    def __init__(self, code, status, message):
        Exception.__init__(self, message)
        self.code = code
        self.status = status

    def body(self):
        return {"error": {"code": self.code, "message": str(self), "status": self.status}}


def now_text():
    return datetime.datetime.now(datetime.timezone.utc).strftime("%Y-%m-%dT%H:%M:%S.%fZ")


class FirestoreStore:
    def __init__(self):
        self._lock = threading.Lock()
        # (project, database, "collection/doc/...") -> {"fields", "createTime", "updateTime"}
        self._documents = {}

    # --- request entry -------------------------------------------------------------------

    def handle(self, method, raw_path, query, headers, body):
        """Returns (status, json_object)."""
        try:
            authorization = headers.get("Authorization") or ""
            if not authorization.startswith("Bearer ") or not authorization[7:].strip():
                raise FirestoreError(401, "UNAUTHENTICATED", "Request is missing a bearer token.")
            match = PATH_PATTERN.match(raw_path)
            if not match:
                raise FirestoreError(404, "NOT_FOUND", "Unknown Firestore path.")
            project = urllib.parse.unquote(match.group(1))
            database = urllib.parse.unquote(match.group(2))
            segments = [urllib.parse.unquote(s) for s in (match.group(3) or "").split("/") if s]
            if any("/" in segment for segment in segments):
                raise FirestoreError(400, "INVALID_ARGUMENT", "A document id cannot contain '/'.")
            action = match.group(4)
            root = (project, database)
            if action == "commit" and method == "POST" and not segments:
                return 200, self._commit(root, body)
            if action or not segments:
                raise FirestoreError(400, "INVALID_ARGUMENT", "Unsupported Firestore request.")
            self._check_allowed(segments)
            path = "/".join(segments)
            if len(segments) % 2 == 1:
                if method != "GET":
                    raise FirestoreError(400, "INVALID_ARGUMENT", "Unsupported collection request.")
                return 200, self._list(root, path, query)
            if method == "GET":
                return 200, self._get(root, path)
            if method == "PATCH":
                return 200, self._patch(root, path, query, body)
            if method == "DELETE":
                return 200, self._delete(root, path, query)
            raise FirestoreError(400, "INVALID_ARGUMENT", "Unsupported document request.")
        except FirestoreError as error:
            return error.code, error.body()

    # --- operations ----------------------------------------------------------------------

    def _get(self, root, path):
        with self._lock:
            document = self._documents.get(root + (path,))
            if document is None:
                raise FirestoreError(404, "NOT_FOUND", 'Document "%s" not found.' % self._name(root, path))
            return self._render(root, path, document)

    def _list(self, root, collection, query):
        page_size = self._int_param(query, "pageSize", 300)
        offset = self._int_param(query, "pageToken", 0)
        prefix = collection + "/"
        with self._lock:
            paths = sorted(p for (project, database, p) in self._documents
                           if (project, database) == root and p.startswith(prefix)
                           and "/" not in p[len(prefix):])
            page = paths[offset:offset + page_size]
            result = {}
            if page:
                result["documents"] = [self._render(root, p, self._documents[root + (p,)]) for p in page]
            if offset + page_size < len(paths):
                result["nextPageToken"] = str(offset + page_size)
            return result

    def _patch(self, root, path, query, body):
        fields = self._fields_of(body)
        mask = query.get("updateMask.fieldPaths")
        exists = (query.get("currentDocument.exists") or [None])[0]
        with self._lock:
            key = root + (path,)
            self._check_precondition(root, path, exists)
            document = self._apply_update(self._documents.get(key), fields, mask)
            self._documents[key] = document
            return self._render(root, path, document)

    def _delete(self, root, path, query):
        exists = (query.get("currentDocument.exists") or [None])[0]
        with self._lock:
            self._check_precondition(root, path, exists)
            self._documents.pop(root + (path,), None)
            return {}

    def _commit(self, root, body):
        writes = (body or {}).get("writes")
        if not isinstance(writes, list):
            raise FirestoreError(400, "INVALID_ARGUMENT", "A commit needs a writes list.")
        planned = []
        for write in writes:
            if not isinstance(write, dict):
                raise FirestoreError(400, "INVALID_ARGUMENT", "A write must be an object.")
            exists = (write.get("currentDocument") or {}).get("exists")
            if "delete" in write:
                planned.append(("delete", self._path_of_name(root, write["delete"]), None, None, exists))
            elif "update" in write:
                update = write["update"] or {}
                mask = (write.get("updateMask") or {}).get("fieldPaths", []) if "updateMask" in write else None
                planned.append(("update", self._path_of_name(root, update.get("name")),
                                self._fields_of(update), mask, exists))
            else:
                raise FirestoreError(400, "INVALID_ARGUMENT", "Only update and delete writes are served.")
        with self._lock:
            # Every write is checked before any is applied, so a commit applies whole or not at all.
            staged = dict((root + (p[1],), self._documents.get(root + (p[1],))) for p in planned)
            results = []
            for kind, path, fields, mask, exists in planned:
                current = staged[root + (path,)]
                if exists is not None and bool(exists) != (current is not None):
                    raise FirestoreError(404 if exists else 409, "NOT_FOUND" if exists else "ALREADY_EXISTS",
                                         'Precondition failed for "%s".' % self._name(root, path))
                if kind == "delete":
                    staged[root + (path,)] = None
                    results.append({})
                else:
                    staged[root + (path,)] = self._apply_update(current, fields, mask)
                    results.append({"updateTime": staged[root + (path,)]["updateTime"]})
            for key, document in staged.items():
                if document is None:
                    self._documents.pop(key, None)
                else:
                    self._documents[key] = document
            return {"writeResults": results, "commitTime": now_text()}

    def delete_user_data(self, user_id):
        """Removes every document whose path names the user as a document id below a top-level
        collection (coll/<uid> and everything under it), and runtime logs owned by the user."""
        with self._lock:
            for key in list(self._documents):
                segments = key[2].split("/")
                owner = self._documents[key]["fields"].get("ownerUid", {}).get("stringValue")
                if segments[1] == user_id or owner == user_id:
                    del self._documents[key]

    # --- helpers -------------------------------------------------------------------------

    @staticmethod
    def _check_allowed(segments):
        if segments and segments[0] in REFUSED_COLLECTIONS:
            raise FirestoreError(403, "PERMISSION_DENIED",
                                 "Missing or insufficient permissions (not served by the stand-in).")

    def _check_precondition(self, root, path, exists):
        if exists is None:
            return
        wanted = str(exists).lower() == "true"
        if wanted != (root + (path,) in self._documents):
            if wanted:
                raise FirestoreError(404, "NOT_FOUND", 'Document "%s" not found.' % self._name(root, path))
            raise FirestoreError(409, "ALREADY_EXISTS", 'Document "%s" already exists.' % self._name(root, path))

    def _apply_update(self, current, fields, mask):
        stamp = now_text()
        if mask is None:
            merged = fields
        else:
            merged = dict(current["fields"]) if current else {}
            for field_path in mask:
                set_field(merged, field_path, get_field(fields, field_path))
        return {"fields": merged,
                "createTime": current["createTime"] if current else stamp,
                "updateTime": stamp}

    def _path_of_name(self, root, name):
        prefix = "projects/%s/databases/%s/documents/" % root
        if not isinstance(name, str) or not name.startswith(prefix):
            raise FirestoreError(400, "INVALID_ARGUMENT", "Document name is not in this database.")
        segments = [s for s in name[len(prefix):].split("/") if s]
        if not segments or len(segments) % 2:
            raise FirestoreError(400, "INVALID_ARGUMENT", "Document name is not a document.")
        self._check_allowed(segments)
        return "/".join(segments)

    @staticmethod
    def _fields_of(body):
        fields = (body or {}).get("fields", {})
        if not isinstance(fields, dict):
            raise FirestoreError(400, "INVALID_ARGUMENT", "fields must be an object.")
        return dict((name, check_value(value)) for name, value in fields.items())

    @staticmethod
    def _int_param(query, name, default):
        try:
            return max(0, int((query.get(name) or [default])[0]))
        except ValueError:
            raise FirestoreError(400, "INVALID_ARGUMENT", "Bad %s." % name)

    @staticmethod
    def _name(root, path):
        return "projects/%s/databases/%s/documents/%s" % (root + (path,))

    def _render(self, root, path, document):
        return {"name": self._name(root, path), "fields": document["fields"],
                "createTime": document["createTime"], "updateTime": document["updateTime"]}


def check_value(value):
    """Checks one Firestore typed value and returns it with integerValue as a decimal string,
    as Firestore answers it."""
    if not isinstance(value, dict) or len(value) != 1 or next(iter(value)) not in VALUE_KINDS:
        raise FirestoreError(400, "INVALID_ARGUMENT", "Invalid typed value: %r" % (value,))
    kind, inner = next(iter(value.items()))
    if kind == "integerValue":
        try:
            return {kind: str(int(inner))}
        except (TypeError, ValueError):
            raise FirestoreError(400, "INVALID_ARGUMENT", "Invalid integerValue.")
    if kind == "arrayValue":
        values = (inner or {}).get("values", [])
        return {kind: {"values": [check_value(item) for item in values]} if values else {}}
    if kind == "mapValue":
        fields = (inner or {}).get("fields", {})
        return {kind: {"fields": dict((k, check_value(v)) for k, v in fields.items())} if fields else {}}
    return {kind: inner}


def get_field(fields, field_path):
    """Follows a dotted field path through mapValue fields; None when absent."""
    names = field_path.split(".")
    for name in names[:-1]:
        fields = (fields.get(name) or {}).get("mapValue", {}).get("fields")
        if fields is None:
            return None
    return fields.get(names[-1])


def set_field(fields, field_path, value):
    """Sets (or, for None, removes) the value at a dotted field path."""
    names = field_path.split(".")
    for name in names[:-1]:
        child = fields.get(name)
        if not child or "mapValue" not in child:
            if value is None:
                return
            child = {"mapValue": {}}
        # Copied on the way down, so a stored document is never changed in place.
        fields[name] = {"mapValue": {"fields": dict(child["mapValue"].get("fields", {}))}}
        fields = fields[name]["mapValue"]["fields"]
    if value is None:
        fields.pop(names[-1], None)
    else:
        fields[names[-1]] = value
