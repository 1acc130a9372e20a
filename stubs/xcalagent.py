#!/usr/bin/env python3
"""Stand-in for the preprocessing agent that the scan server's client runs before a scan.

The real agent is an outside program. This one takes the arguments that
MainScreenNewTaskViewModel.Submit builds and writes, into workdir/<project id> beside itself:
  fileinfo.json      the project's files, with the sourceType and sourceCodeFileId lines in the
                     exact form the client patches after uploading the source
  preprocess.tar.gz  the build path packed
  source_code.zip    the project path packed (with --all only)
No compiler is run: the build path is packed as it is. Plain Python 3 standard library.
"""
import argparse
import json
import os
import shutil
import sys
import tarfile
import zipfile


def main(argv=None):
    parser = argparse.ArgumentParser(prog="xcalagent")
    parser.add_argument("--all", action="store_true", help="preprocess, collect file info and pack the source")
    parser.add_argument("-p", action="store_true", dest="preprocess", help="preprocess")
    parser.add_argument("-cfi", action="store_true", dest="collect", help="collect file info")
    parser.add_argument("-pc", required=True, dest="config", help="project config file")
    parser.add_argument("-pid", required=True, dest="project_id")
    parser.add_argument("--project-path", required=True)
    parser.add_argument("--build-path", required=True)
    args = parser.parse_args(argv)

    with open(args.config, encoding="utf-8") as f:
        config = json.load(f)
    if config.get("projectId") != args.project_id:
        sys.exit("config is for project %r, not %r" % (config.get("projectId"), args.project_id))
    if not os.path.isdir(args.project_path):
        sys.exit("project path is not a folder: %s" % args.project_path)
    if not os.path.exists(args.build_path):
        sys.exit("build path does not exist: %s" % args.build_path)

    work_dir = os.path.join(os.path.dirname(os.path.abspath(__file__)), "workdir", args.project_id)
    shutil.rmtree(work_dir, ignore_errors=True)
    os.makedirs(work_dir)

    if args.all or args.collect:
        files = []
        for root, _, names in os.walk(args.project_path):
            for name in sorted(names):
                path = os.path.join(root, name)
                files.append({"path": os.path.relpath(path, args.project_path).replace(os.sep, "/"),
                              "size": os.path.getsize(path)})
        info = {
            "projectId": args.project_id,
            "projectName": config.get("projectName", ""),
            "sourceType": "agent",
            "sourceCodeFileId": "",
            "sourcePath": os.path.abspath(args.project_path),
            "files": files,
        }
        with open(os.path.join(work_dir, "fileinfo.json"), "w", encoding="utf-8") as f:
            json.dump(info, f, indent=2)
        print("fileinfo.json: %d files" % len(files))

    if args.all or args.preprocess:
        with tarfile.open(os.path.join(work_dir, "preprocess.tar.gz"), "w:gz") as tar:
            tar.add(args.build_path, arcname=os.path.basename(os.path.normpath(args.build_path)))
        print("preprocess.tar.gz written")

    if args.all:
        with zipfile.ZipFile(os.path.join(work_dir, "source_code.zip"), "w", zipfile.ZIP_DEFLATED) as zf:
            for root, _, names in os.walk(args.project_path):
                for name in names:
                    path = os.path.join(root, name)
                    zf.write(path, os.path.relpath(path, args.project_path))
        print("source_code.zip written")


if __name__ == "__main__":
    main()
