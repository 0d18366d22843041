#!/usr/bin/env bash
# ビルド後処理: 呼び出し側は Process.Start("PELVARIX\X.exe") のようにバックスラッシュ入りの名前で
# ヘルパーを起動するが、Mono はその名前を変換せず、その名前そのもので実行可能なファイルを探す。
# 実行フォルダにその名前のシンボリックリンクを置き、PELVARIX/X.exe に実行権を付ける。
# (リンク経由ではアプリケーションベースが実行フォルダになるので、依存 DLL のあるヘルパーは
#  App.config の probing privatePath="PELVARIX" で PELVARIX/ を探させる。)
# 使い方: pelvarix-launcher.sh RUNDIR X.exe [NAME...]   NAME の既定は "PELVARIX\X.exe"
set -euo pipefail
cd "$1"
exe="$2"
shift 2
names=("$@")
[ ${#names[@]} -gt 0 ] || names=("PELVARIX\\$exe")
chmod +x "PELVARIX/$exe"
for name in "${names[@]}"; do
    ln -sfn "PELVARIX/$exe" "$name"
done
